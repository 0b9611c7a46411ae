namespace System.Web.Mvc.Sencha.Direct
{
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.Serialization;
	using System.Web.Mvc.Sencha;

	/// <summary>
    /// Descriptor of a remote method exposed to the Ext.Direct client.
	/// </summary>
	[DataContract]
	[SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "This class is used for serialization purposes only.")]
	public class RemotingAction
	{
		/// <summary>
		/// Gets or sets the name of this <see cref="RemotingAction"/>.
		/// </summary>
		[DataMember(Name = "name")]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets This <see cref="RemotingAction"/> expected parameter count.
        /// When it is zero it means that this RemotingAction is a simple method declaration.
		/// </summary>
		[DataMember(Name = "len")]
		public int ParameterCount { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is a form action.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is a form action; otherwise, <c>false</c>.
		/// </value>
		[DataMember(Name = "formHandler")]
		public bool IsFormAction { get; set; }

		/// <summary>
		/// Gets or sets the name of the parameters.
		/// </summary>
		/// <value>An array of <see cref="String"/> containing the parameter names.</value>
		[DataMember(Name = "paramNames")]
		public string[] ParameterNames { get; set; }
	}
}
