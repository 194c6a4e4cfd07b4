/*
 * Runs a fixed sequence of update steps over one AssemblyUpdaterContext, repeating whole rounds
 * while any step sets RequiresAnotherPass. Each round applies the steps in order, then calls
 * PostProcess on the steps that support it, then runs a fresh AssemblyReferenceUpdater. A step
 * that sets Cancel ends the round at once and skips the rest. After the last round, dangling
 * assembly references are removed unless the run was cancelled.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Steps;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Core
{
    public class AssemblyUpdaterPipeline
    {
        IList<IAssemblyUpdaterStep> steps = new List<IAssemblyUpdaterStep>();

        /// <summary>
        /// The order of these calls is the order the steps run in each round.
        /// </summary>
        public AssemblyUpdaterPipeline()
        {
            Add(new MoveToNamespace());
            Add(new MemberReferenceReplacer());
            Add(new MethodRetargeter());
            Add(new ReplacePropertyGetWithGenericMethod());
            Add(new StringBasedMethodReplacer());
            Add(new TypeReferenceUpdater());
            Add(new MemberReferenceRemover());
            Add(new ImplicitlyConvertibleMemberTypeChange());
            Add(new MethodSignatureChanger());
        }

        public void Run(AssemblyUpdaterContext context)
        {
            do
            {
                // Cleared before each round so the loop repeats only if a step in this round asks
                // for it.
                context.RequiresAnotherPass = false;
                RunUpdateRound(context);
            } while (context.RequiresAnotherPass);

            if (!context.Cancel)
                context.Assembly.Accept(new DanglingAssemblyReferenceRemover(context.Listener));
        }

        private void RunUpdateRound(AssemblyUpdaterContext context)
        {
            foreach (var step in Steps)
            {
                context.Listener.Log(LogLevel.Info, "Applying step {0}", step);
                step.Apply(context);

                if (context.Cancel)
                {
                    context.Listener.Log(LogLevel.Error, "Processing cancelled by step '{0}'", step);
                    return;
                }
            }

            // Runs only after every step has been applied in this round.
            foreach (var step in Steps.OfType<IPostProcessAssemblyUpdaterStep>())
                step.PostProcess();

            new AssemblyReferenceUpdater().Apply(context);
        }

        public IEnumerable<IAssemblyUpdaterStep> Steps
        {
            get
            {
                return steps;
            }
        }

        /// <summary>
        /// Returns the pipeline so calls can be chained.
        /// </summary>
        public AssemblyUpdaterPipeline Add(IAssemblyUpdaterStep step)
        {
            int insertionIndex = FixInsertionIndex(step);

            steps.Insert(insertionIndex, step);

            return this;
        }

        /// <summary>
        /// Also removes the default steps added by the constructor.
        /// </summary>
        public void Reset()
        {
            steps.Clear();
        }

        /// <summary>
        /// Keeps an AssemblyReferenceUpdater at the end. For example, with [A,
        /// AssemblyReferenceUpdater], adding B gives index 1 and [A, B, AssemblyReferenceUpdater];
        /// otherwise the step is appended at Count.
        /// </summary>
        private int FixInsertionIndex(IAssemblyUpdaterStep step)
        {
            if (steps.Count == 0)
                return 0;

            int lastIndex = steps.Count;
            int lastValidIndex = steps.Count - 1;

            if (WouldMoveStepFromLastIntoMiddleOfPipeline<AssemblyReferenceUpdater>(lastValidIndex, lastIndex))
                return lastValidIndex;

            return lastIndex;
        }

        private bool WouldMoveStepFromLastIntoMiddleOfPipeline<T>(int lastValidIndex, int index)
        {
            return steps[lastValidIndex] is T && index > lastValidIndex;
        }
    }
}
