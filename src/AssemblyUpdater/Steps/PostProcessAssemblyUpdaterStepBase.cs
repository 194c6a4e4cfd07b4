namespace AssemblyUpdater.Steps
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A base class for steps to derive from which process their responsibilities after a visitor has run.
    /// </summary>
    public class PostProcessAssemblyUpdaterStepBase : AssemblyUpdaterStepBase, IPostProcessAssemblyUpdaterStep
    {
        /// <summary>
        /// Runs each registered action in the order it was added; an exception from one stops the
        /// rest.
        /// </summary>
        public void PostProcess()
        {
            foreach (var postProcessor in PostProcessors)
                postProcessor();
        }

        protected IList<Action> PostProcessors => postProcessors;

        private IList<Action> postProcessors = new List<Action>();
    }
}
