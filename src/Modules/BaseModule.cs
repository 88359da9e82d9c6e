/*
 * Abstract base for Nancy modules, with an optional route prefix passed to NancyModule.
 */
using Nancy;
using Nancy.Diagnostics;

namespace SpermAnalyzerApp.Modules
{
    public abstract class BaseModule : NancyModule
    {
        public BaseModule()
        {
			
		}

		public BaseModule (string modulePath) : base(modulePath)
		{
		}
    }
}
