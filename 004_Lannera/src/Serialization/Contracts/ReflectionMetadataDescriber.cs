/*
 * Answers metadata questions about a type's members through plain .NET reflection: it lists a
 * type's instance fields and properties, and for each member object it reports the name, CLR type,
 * attributes, converter, declaring type, access and read-only state. Every per-member method
 * accepts an object and casts it to System.Reflection.MemberInfo through ConvertToMemberInfo,
 * which raises ArgumentNullException for null and ArgumentTypeMismatchException for anything else.
 * IncludePrivateMembers is the only instance state; it widens member discovery and changes which
 * accessors count in read-only checks. Value access goes through the nested
 * ReflectionMemberInvoker, and a single static instance of it serves every member.
 */
namespace Lannera.Serialization.Contracts
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Linq;
	using System.Reflection;

	using Lannera.Serialization.Exceptions;

	/// <summary>Describes types how .net reflection.</summary>
	internal class ReflectionMetadataDescriber : MetadataDescriber
	{
		/// <summary>
		/// The default metadata member access optimizer.
		/// </summary>
		/// <value>Sencha.Serialization.Contracts.ReflectionMetadataDescriber.ReflectionMemberInvoker defaultInvoker.</value>
		private static readonly ReflectionMemberInvoker s_DefaultInvoker = new ReflectionMemberInvoker();


		/// <summary>Gets a value which indicates whether the private members should be discovered by describer.</summary>
		/// <value><c>true</c> if [include private members]; otherwise, <c>false</c>.</value>
		public bool IncludePrivateMembers { get; set; }

		/// <summary>Gets attributes applied for a member.</summary>
		/// <param name="member">A metadata member to be described.</param>
		/// <returns>System.Attribute[].</returns>
		/// <exception cref="System.ArgumentNullException"><paramref name="member" /> is <c>null</c>.</exception>
		public override Attribute[] GetAttributes(object member)
		{
			if (member == null) { throw new ArgumentNullException("member"); }

			System.Reflection.MemberInfo memberInfo = ConvertToMemberInfo(member);
			// Passing true requests inherited attributes as well, and the Cast turns the object[]
			// result into Attribute[]; a member with no attributes yields an empty array.
			return memberInfo
				.GetCustomAttributes(true)
				.Cast<Attribute>()
				.ToArray();
		}
		public override string GetName(object member)
		{
			if (member == null) { throw new ArgumentNullException("member"); }

			System.Reflection.MemberInfo memberInfo = ConvertToMemberInfo(member);
			return memberInfo.Name;
		}

		/// <summary>Returns a list of public members for specified public type.</summary>
		/// <param name="contractedType">A public .CLR type.</param>
		/// <returns>System.Object[].</returns>
		/// <exception cref="System.ArgumentNullException"><paramref name="contractedType" /> is <c>null</c>.</exception>
		public override object[] GetMembers(Type contractedType)
		{
			if (contractedType == null) { throw new ArgumentNullException("contractedType"); }

			Type objectType = ToType(contractedType);
			// Only instance members are searched; NonPublic is added only when
			// IncludePrivateMembers is set, and otherwise the conditional contributes no flags.
			PropertyInfo[] properties = objectType.GetProperties(BindingFlags.Instance | BindingFlags.Public | (this.IncludePrivateMembers ? BindingFlags.NonPublic : default(BindingFlags)));
			FieldInfo[] fields = objectType.GetFields(BindingFlags.Instance | BindingFlags.Public | (this.IncludePrivateMembers ? BindingFlags.NonPublic : default(BindingFlags)));

			// Fields are added first and properties after them, so the result holds all fields,
			// then the qualifying properties, each group in the order reflection reports it.
			ArrayList members = new ArrayList(properties.Length + fields.Length);
			members.AddRange(fields);
			for (int i = 0; i < properties.Length; i++)
			{
				// Indexers are skipped because they take index parameters. The accessor comparison
				// keeps a property whenever the getter and setter returned under
				// IncludePrivateMembers are different objects; a getter and a setter are distinct
				// methods, so this holds whenever at least one of them is returned.
				if (properties[i].GetIndexParameters().Length == 0 && properties[i].GetGetMethod(this.IncludePrivateMembers) != properties[i].GetSetMethod(this.IncludePrivateMembers))
				{
					members.Add(properties[i]);
				}
			}
			return members.ToArray();
		}

		/// <summary>Retrieves a member .CLR type.</summary>
		/// <param name="member">A metadata member object.</param>
		/// <returns>System.Type.</returns>
		/// <exception cref="System.ArgumentNullException"><paramref name="member" /> is <c>null</c>.</exception>
		/// <exception cref="System.ArgumentTypeMismatchException"><paramref name="member" /> is not <see cref="System.Reflection.MemberInfo"/>.</exception>
		public override Type GetMemberType(object member)
		{
			if (member == null) { throw new ArgumentNullException("member"); }

			System.Reflection.MemberInfo memberInfo = ConvertToMemberInfo(member);

			// Properties report PropertyType and fields report FieldType; any other MemberInfo,
			// such as a MethodInfo, raises ArgumentTypeMismatchException listing both accepted
			// kinds.
			if (memberInfo is PropertyInfo)
			{
				return (memberInfo as PropertyInfo).PropertyType;
			}

			if (memberInfo is FieldInfo)
			{
				return (memberInfo as FieldInfo).FieldType;
			}
			
			throw new ArgumentTypeMismatchException("member", member.GetType(), new[] { typeof(PropertyInfo), typeof(FieldInfo) });
		}

		/// <summary>Returns a <see cref="TypeConverter"/>.</summary>
		/// <param name="member">A metadata member object.</param>
		/// <returns>TypeConverter.</returns>
		/// <exception cref="System.ArgumentNullException"><paramref name="member" /> is <c>null</c>.</exception>
		/// <exception cref="System.ArgumentTypeMismatchException"><paramref name="member" /> is not <see cref="System.Reflection.MemberInfo"/>.</exception>
		public override TypeConverter GetMemberConverter(Object member)
		{
			if (member == null) { throw new ArgumentNullException("member"); }

			// The converter is chosen by the member's CLR type, not by attributes on the member,
			// so an Int32 member gets an Int32Converter; members that are neither property nor
			// field fail inside GetMemberType.
			return TypeDescriptor.GetConverter(GetMemberType(member));
		}

		/// <summary>Returns a value which reflects whether the member is read onlu.</summary>
		/// <param name="member">A metadata member object.</param>
		/// <returns><c>true</c> if the specified member is read only; otherwise, <c>false</c>.</returns>
		/// <exception cref="System.ArgumentNullException"><paramref name="member" /> is <c>null</c>.</exception>
		/// <exception cref="System.ArgumentTypeMismatchException"><paramref name="member" /> is not <see cref="System.Reflection.MemberInfo"/>.</exception>
		public override bool IsMemberReadOnly(Object member)
		{
			if (member == null) { throw new ArgumentNullException("member"); }

			System.Reflection.MemberInfo memberInfo = ConvertToMemberInfo(member);

			if (memberInfo is PropertyInfo)
			{
				// A property counts as read-only when no setter is returned under
				// IncludePrivateMembers, so a public getter with a private setter is read-only
				// while the flag is false and writable when it is true.
				return (memberInfo as PropertyInfo).GetSetMethod(this.IncludePrivateMembers) == null;
			}

			if (memberInfo is FieldInfo)
			{
				// A field is read-only only when it is declared readonly.
				return (memberInfo as FieldInfo).IsInitOnly;
			}

			throw new ArgumentTypeMismatchException("member", member.GetType(), new[] { typeof(PropertyInfo), typeof(FieldInfo) });
		}

		/// <summary>Retrieves a handler which able to get and set values from properties and/or fields.</summary>
		/// <param name="member">A metadata member object.</param>
		/// <returns>Sencha.Serialization.Contracts.MemberInvoker.</returns>
		/// <exception cref="System.ArgumentNullException"><paramref name="member" /> is <c>null</c>.</exception>
		public override MemberInvoker GetMemberInvoker(Object member)
		{
			if (member == null) { throw new ArgumentNullException("member"); }

			// Every member gets the same shared invoker, which holds no per-member state; the
			// member object is passed back in on each call instead.
			return ReflectionMetadataDescriber.s_DefaultInvoker;
		}

		/// <summary>Retrieves a type which declared the current member.</summary>
		/// <param name="member">A metadata member object.</param>
		/// <returns>System.Type.</returns>
		/// <exception cref="System.ArgumentNullException"><paramref name="member" /> is <c>null</c>.</exception>
		public override Type GetDeclaringType(Object member)
		{
			if (member == null) { throw new ArgumentNullException("member"); }

			if (member is Type)
			{
				// That's a nested type 
				return (member as Type).DeclaringType;
			}

			// Any other MemberInfo reports the type that declares it, which for an inherited
			// member is the base class rather than the type being described.
			return ConvertToMemberInfo(member).DeclaringType;
		}

		/// <summary>Retrieves the access modifiers of the current member.</summary>
		/// <param name="member">A metadata member object.</param>
		/// <returns>MemberAccessModifiers.</returns>
		/// <exception cref="System.ArgumentNullException"><paramref name="member" /> is <c>null</c>.</exception>
		public override MemberAccessModifiers GetMemberAccessModifiers(object member)
		{
			if (member == null) { throw new ArgumentNullException("member"); }

			if (member is Type)
			{
				// IsPublic is false for every nested type, so a nested type maps to Private even
				// when it is declared public.
				return (member as Type).IsPublic ? MemberAccessModifiers.Public : MemberAccessModifiers.Private;
			}
			
			if (member is PropertyInfo)
			{
				// Property access is built from flags: a public getter adds Read and a public
				// setter adds Write, so a public get with a private set gives Read alone. Only
				// public accessors count here, whatever IncludePrivateMembers says.
				return
					((member as PropertyInfo).GetGetMethod() == null ? MemberAccessModifiers.None : MemberAccessModifiers.Read) |
					((member as PropertyInfo).GetSetMethod() == null ? MemberAccessModifiers.None : MemberAccessModifiers.Write);
			}
			
			if (member is FieldInfo)
			{
				return (member as FieldInfo).IsPublic ? MemberAccessModifiers.Public : MemberAccessModifiers.Private;
			}

			// Members of any other kind, such as methods or events, are reported as Private.
			return MemberAccessModifiers.Private;
		}

		#region Utility

		/// <summary>Converts a <see cref="System.Object"/> to a <see cref="System.Type"/>.</summary>
		/// <param name="contractedType">A .CLR reflected type object.</param>
		/// <returns>System.Reflection.Type.</returns>
		/// <exception cref="System.ArgumentNullException"><paramref name="contractedType" /> is <c>null</c>.</exception>
		/// <exception cref="System.ArgumentTypeMismatchException"><paramref name="contractedType" /> is not <see cref="System.Type"/>.</exception>
		private static Type ToType(Object contractedType)
		{
			if (contractedType == null) { throw new ArgumentNullException("contractedType"); }

			Type contractedCLRType = contractedType as Type;
			// The mismatch names Type as the single expected type, so the exception takes its
			// one-type message overload.
			if (contractedCLRType == null) { throw new ArgumentTypeMismatchException("contractedType", contractedType.GetType(), typeof(Type)); }

			return contractedCLRType;
		}

		/// <summary>Converts a <see cref="System.Object" /> to a <see cref="System.Reflection.MemberInfo" />.</summary>
		/// <param name="member">A reflected member instance.</param>
		/// <returns>MemberInfo.</returns>
		/// <exception cref="System.ArgumentNullException"><paramref name="member" /> is <c>null</c>.</exception>
		/// <exception cref="System.ArgumentTypeMismatchException"><paramref name="member" /> is not <see cref="System.Reflection.MemberInfo"/>.</exception>
		private static System.Reflection.MemberInfo ConvertToMemberInfo(Object member)
		{
			if (member == null) { throw new ArgumentNullException("member"); }

			System.Reflection.MemberInfo memberInfo = member as System.Reflection.MemberInfo;
			// Every per-member method funnels through here, so a wrong argument always fails with
			// the same mismatch exception naming MemberInfo as the expected type.
			if (memberInfo == null) { throw new ArgumentTypeMismatchException("member", member.GetType(), typeof(System.Reflection.MemberInfo)); }

			return memberInfo;
		}

		#endregion

		/// <summary>
		/// Provides reflection-based access to properties and fields.
		/// </summary>
		internal class ReflectionMemberInvoker : MemberInvoker
		{
			/// <summary>Determines whether the member's value could be removed.</summary>
			/// <param name="member">A member to be handled.</param>
			/// <param name="component">A value object where the given member takes a place.</param>
			/// <returns><c>true</c> if the value could be reset; otherwise, <c>false</c>.</returns>
			public override bool CanResetValue(object member, object component)
			{
				return false;
			}

			/// <summary>Retrieves a value from the given member.</summary>
			/// <param name="member">A member to be handled.</param>
			/// <param name="component">A value object where the given member takes a place.</param>
			/// <returns>System.Object.</returns>
			/// <exception cref="MemberAccessException">An exception like <see cref="System.UnauthorizedAccessException"/> was thrown while accessing to the member.</exception>
			/// <exception cref="ArgumentNullException"><paramref name="member" /> is <c>null</c>.</exception>
			/// <exception cref="ArgumentNullException"><paramref name="component" /> is <c>null</c>.</exception>
			public override object GetValue(object member, object component)
			{
				// Both arguments are checked before the member cast, so a null component fails at
				// once even for a member that is not a property or field.
				if (member == null) { throw new ArgumentNullException("member"); }
				if (component == null) { throw new ArgumentNullException("component"); }

				System.Reflection.MemberInfo clrMember = ReflectionMetadataDescriber.ConvertToMemberInfo(member);
				
				// The conversion runs before the try, so clrMember is never null in the catch
				// block, where it supplies the declaring type and member for the wrapper
				// exception.
				try
				{
					if (clrMember is PropertyInfo)
					{
						return (clrMember as PropertyInfo).GetValue(component, null);
					}

					if (clrMember is FieldInfo)
					{
						return (clrMember as FieldInfo).GetValue(component);
					}

					// This mismatch is an ArgumentException, so the catch block passes it on
					// unchanged through the final throw.
					throw new ArgumentTypeMismatchException("member", member.GetType(), new[] { typeof(PropertyInfo), typeof(FieldInfo) });
				}
				catch (Exception e)
				{
					// Reflection wraps any exception thrown by the getter in
					// TargetInvocationException, and the original is rethrown so callers see the
					// getter's own exception type. Rethrowing it directly starts its stack trace
					// at this frame, which is why TryToPreserveStackTrace is called on it first.
					if (e is TargetInvocationException)
					{
						e.InnerException.TryToPreserveStackTrace();
						throw e.InnerException;
					}

					// MemberAccessException also covers FieldAccessException and
					// MethodAccessException, which are raised when reflection may not reach the
					// member; these become UnableToAccessMember carrying the declaring type, the
					// member and the original cause.
					if (e is MemberAccessException)
					{
						throw new UnableToAccessMember(clrMember.DeclaringType, clrMember, e);
					}
					
					// Anything else, such as a TargetException or ArgumentException for a
					// component of the wrong type, is rethrown with its original stack trace.
					throw;
				}
			}

			/// <summary>Reset a value for the given member.</summary>
			/// <param name="member">A member to be handled.</param>
			/// <param name="component">A value object where the given member takes a place.</param>
			/// <exception cref="NotSupportedException">Thrown when the invoker  has no reset accessor.</exception>
			/// <exception cref="ArgumentNullException"><paramref name="member" /> is <c>null</c>.</exception>
			/// <exception cref="ArgumentNullException"><paramref name="component" /> is <c>null</c>.</exception>
			public override void ResetValue(object member, object component)
			{
				if (member == null) { throw new ArgumentNullException("member"); }
				if (component == null) { throw new ArgumentNullException("component"); }

				// The arguments are still validated, so a null argument yields
				// ArgumentNullException before the NotSupportedException that every other call
				// receives.
				throw new NotSupportedException();
			}

			/// <summary>Assings a value to the given member.</summary>
			/// <param name="member">A member to be handled.</param>
			/// <param name="component">A value object where the given member takes a place.</param>
			/// <param name="value">A value to be applied.</param>
			/// <exception cref="Exceptions.UnableToAccessMember">An exception like <see cref="System.UnauthorizedAccessException"/> was thrown while accessing to the member.</exception>
			/// <exception cref="ArgumentNullException"><paramref name="member" /> is <c>null</c>.</exception>
			/// <exception cref="ArgumentNullException"><paramref name="component" /> is <c>null</c>.</exception>
			public override void SetValue(object member, object component, object value)
			{
				if (member == null) { throw new ArgumentNullException("member"); }
				if (component == null) { throw new ArgumentNullException("component"); }

				System.Reflection.MemberInfo clrMember = ReflectionMetadataDescriber.ConvertToMemberInfo(member);

				try
				{
					// A property is written through its setter with no index arguments and a field
					// is assigned directly; in both cases value is passed as given, with no
					// conversion in this method.
					if (clrMember is PropertyInfo)
					{
						(clrMember as PropertyInfo).SetValue(component, value, null);
					}
					else if (clrMember is FieldInfo)
					{
						(clrMember as FieldInfo).SetValue(component, value);
					}
					else throw new ArgumentTypeMismatchException("member", member.GetType(), new[] { typeof(PropertyInfo), typeof(FieldInfo) });
				}
				catch (Exception e)
				{
					// Exceptions are translated as in GetValue: a setter's own exception is
					// unwrapped from TargetInvocationException, access failures become
					// UnableToAccessMember, and everything else, including the type mismatch
					// thrown above, is rethrown unchanged.
					if (e is TargetInvocationException)
					{
						e.InnerException.TryToPreserveStackTrace();
						throw e.InnerException;
					}

					if (e is MemberAccessException)
					{
						throw new UnableToAccessMember(clrMember.DeclaringType, clrMember, e);
					}
					
					throw;
				}
			}
		}
	}
}
