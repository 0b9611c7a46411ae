/*
 * Process-wide caches of controller and action descriptions. A controller description is built
 * once per controller type from a ReflectedControllerDescriptor, and building it also stores
 * descriptions for that controller's canonical actions, which GetActionDescription then looks up.
 */
namespace Lannera.Direct.Api
{	
	using System;
	using System.Web.Mvc;

	public sealed class DescriptionCache
	{
		static readonly ReaderWriterLockCache<Type, ControllerDescription> s_Controllers = new ReaderWriterLockCache<Type, ControllerDescription>(40);
		static readonly ReaderWriterLockCache<ActionDescriptor, ActionDescription> s_Actions = new ReaderWriterLockCache<ActionDescriptor, ActionDescription>(200);

		public static ControllerDescription GetControllerDescription(Type controllerType)
		{
			if (controllerType == null) throw new ArgumentNullException("controllerType");
			// Types not derived from Controller are rejected with ArgumentException.
			if (typeof(Controller).IsAssignableFrom(controllerType) == false) throw new ArgumentException();

			var result = s_Controllers.FetchOrCreateValue(controllerType, () =>
			{
				var descriptor = new ReflectedControllerDescriptor(controllerType);				
				var controllerDescription = new ControllerDescription(descriptor);
				return (controllerDescription);
			});
			return result;
		}

		internal static ActionDescription GetActionDescription(ActionDescriptor actionDescriptor)
		{
			if (actionDescriptor == null) throw new ArgumentNullException("actionDescriptor");

			// Fetched first because the action description needs the controller's flags and
			// because building it fills the action cache; a descriptor not stored that way gets a
			// new ActionDescription below.
			var controllerDescriptor = GetControllerDescription(actionDescriptor.ControllerDescriptor.ControllerType);

			var result = s_Actions.FetchOrCreateValue(actionDescriptor, () =>
			{
				var methodDescription = new ActionDescription(controllerDescriptor, actionDescriptor);
				return (methodDescription);
			});
			return result;
		}

		internal static void PutActionDescription(ActionDescriptor descriptor, ActionDescription description)
		{
			if (descriptor == null) throw new ArgumentNullException("descriptor");
			if (description == null) throw new ArgumentNullException("description");

			// Called from ControllerDescription's constructor for every canonical action.
			s_Actions.ExchangeValue(descriptor, description);
		}
	}
}
