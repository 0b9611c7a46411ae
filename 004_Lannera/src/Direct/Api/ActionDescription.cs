/*
 * Builds a fixed description of one MVC action from its descriptor and the owning controller's
 * description: name, parameters, return type, accepted verbs, caching, timeout and flags. Most
 * settings take the action's own attribute first and fall back to the controller description's
 * value, so that description's properties must already be set when an action is built. SerializeTo
 * writes the action's entry in the API description that ControllerDescription.SerializeTo emits.
 */
namespace Lannera.Direct.Api
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Web.Mvc;
	using System.Web.Mvc.Async;
	using Lannera.Serialization;	

	public class ActionDescription
	{
		private ActionDescriptor m_descriptor;

		public ActionDescriptor Descriptor
		{
			get
			{
				return m_descriptor;
			}
		}

		public string Name
		{
			get;
			set;
		}

		public ICollection<ParameterDescription> Parameters
		{
			get;
			private set;
		}

		public Type ReturnType
		{
			get;
			private set;
		}

		public CacheParameters Caching
		{
			get;
			private set;
		}

		public ICollection<string> AcceptVerbs
		{
			get;
			private set;
		}

		public int TimeoutInMilliseconds
		{
			get;
			private set;
		}

		public bool IsFormRequest
		{
			get;
			private set;
		}

		public bool IsDirectOnly
		{
			get;
			private set;
		}

		public bool IsParallel
		{
			get;
			private set;
		}

		public bool IsJsonP
		{
			get;
			private set;
		}

		public bool IsIgnored
		{
			get;
			private set;
		}

		public bool IsAsync
		{
			get;
			private set;
		}

		public bool IsInputValidated
		{
			get;
			private set;
		}

		public bool IsChildActionOnly
		{
			get;
			private set;
		}

		public ActionDescription(ControllerDescription controllerDescription, ActionDescriptor actionDescriptor)
		{
			if (controllerDescription == null) throw new ArgumentNullException("controllerDescription");
			if (actionDescriptor == null) throw new ArgumentNullException("actionDescriptor");

			this.m_descriptor = actionDescriptor;
			// An ActionNameAttribute's Name wins; without one GetAttributeValue returns null and
			// the descriptor's ActionName is used.
			this.Name = actionDescriptor.GetAttributeValue<ActionNameAttribute, string>(true, (a) => a.Name) ?? actionDescriptor.ActionName;

			// These flags are true if either the action or the controller has them, except
			// IsFormRequest, which is read from the action alone.
			this.IsParallel = controllerDescription.IsParallel || AllowParallelAttribute.IsDefined(actionDescriptor);
			this.IsDirectOnly = DirectOnlyAttribute.IsDefined(actionDescriptor) || controllerDescription.IsDirectOnly;
			this.IsJsonP = AllowJsonPAttribute.IsDefined(actionDescriptor) || controllerDescription.IsJsonP;
			this.IsFormRequest = FormRequestAttribute.IsDefined(actionDescriptor);				
			this.IsChildActionOnly = actionDescriptor.IsDefined<ChildActionOnlyAttribute>(true) || controllerDescription.IsChildActionOnly;
			// Reading as bool? lets a missing attribute yield null and inherit the controller's
			// value, while an explicit EnableValidation of false on the action overrides a
			// controller's true.
			this.IsInputValidated = actionDescriptor.GetAttributeValue<ValidateInputAttribute, bool?>(true, (a) => a.EnableValidation) ?? controllerDescription.IsInputValidated;
			this.IsIgnored = actionDescriptor.IsDefined<NonDirectActionAttribute>(true) || actionDescriptor.IsDefined<NonActionAttribute>(true) || controllerDescription.IsNonDirect;

			// Caching stays null when neither the action nor the controller has an
			// OutputCacheAttribute.
			this.Caching = actionDescriptor.GetAttributeValue<OutputCacheAttribute, CacheParameters>(true, (a) => new CacheParameters(a))
				?? controllerDescription.Caching;

			// AsyncTimeoutAttribute's Duration is tried first, then NoAsyncTimeoutAttribute's,
			// then the controller's value, which is 0 when the controller has neither.
			this.TimeoutInMilliseconds = 
				actionDescriptor.GetAttributeValue<AsyncTimeoutAttribute, int?>(true, (a) => a.Duration)
				?? actionDescriptor.GetAttributeValue<NoAsyncTimeoutAttribute, int?>(true, (a) => a.Duration)
				?? controllerDescription.TimeoutInMilliseconds;

			// An AcceptVerbsAttribute's list wins; otherwise the first of HttpGet, HttpPost,
			// HttpPut and HttpDelete found, in that order, gives a one-verb array, and with none
			// the value is null.
			this.AcceptVerbs =
				actionDescriptor.GetAttributeValue<AcceptVerbsAttribute, ICollection<string>>(true, (a) => a.Verbs)
				?? (ICollection<string>)
				(
					actionDescriptor.GetAttributeValue<HttpGetAttribute, string[]>(true, (a) => new[] { "GET" })
					?? actionDescriptor.GetAttributeValue<HttpPostAttribute, string[]>(true, (a) => new[] { "POST" })
					?? actionDescriptor.GetAttributeValue<HttpPutAttribute, string[]>(true, (a) => new[] { "PUT" })
					?? actionDescriptor.GetAttributeValue<HttpDeleteAttribute, string[]>(true, (a) => new[] { "DELETE" })
			);

			// Synchronous methods report their own return type, async pairs report the completion
			// method's type, and any other descriptor kind leaves ReturnType null.
			if (actionDescriptor is ReflectedActionDescriptor)
			{
				this.ReturnType = (actionDescriptor as ReflectedActionDescriptor).MethodInfo.ReturnType;
			}
			else if (actionDescriptor is ReflectedAsyncActionDescriptor)
			{
				this.ReturnType = (actionDescriptor as ReflectedAsyncActionDescriptor).CompletedMethodInfo.ReturnType;
			}
			else
			{
				this.ReturnType = null;
			}

			ParameterDescriptor[] parameters = actionDescriptor.GetParameters();
			var parameterList = new List<ParameterDescription>(parameters.Length);
			for (int i = 0; i < parameters.Length; i++)
			{
				parameterList.Add(new ParameterDescription(parameters[i]));
			}
			this.Parameters = parameterList.AsReadOnly();
		}

		/// <summary>
		/// Writes {"name":...,"len":n,"params":[...],"formHandler":bool} with params listing
		/// parameter names in order; for Save(int id, string text) that is name Save, len 2, params
		/// ["id","text"].
		/// </summary>
		internal void SerializeTo(IJsonWriter writer)
		{
			((IJsonWriter)writer)
				.WriteObjectBegin()
					.WriteMember("name", this.Name)
					.WriteMember("len", this.Parameters.Count)
					.WriteMember("params");
						((IJsonWriter)writer)
							.WriteArrayBegin();
						foreach (var param in Parameters)
						{
							((IJsonWriter)writer)
								.WriteStringLiteral(param.Name);
						}
						((IJsonWriter)writer)
							.WriteArrayEnd()
					.WriteMember("formHandler", this.IsFormRequest)
				.WriteObjectEnd();
		}

		public override string ToString()
		{
			return string.Format("{0} {1}", this.ReturnType, this.Name);
		}
	}
}
