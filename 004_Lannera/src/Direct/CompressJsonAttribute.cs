/*
 * Result filter that, just before a result executes, turns on compression when the result is a
 * DirectJsonResult; other results, and the after-execution hook, do nothing.
 */
namespace Lannera.Direct
{
	using System;
	using System.Web.Mvc;

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class CompressJsonAttribute : FilterAttribute, IResultFilter
	{
		public void OnResultExecuted(ResultExecutedContext filterContext)
		{
		}

		public void OnResultExecuting(ResultExecutingContext filterContext)
		{
			if (filterContext.Result is DirectJsonResult)
			{
				(filterContext.Result as DirectJsonResult).EnableCompression = true;
			}
		}
	}
}
