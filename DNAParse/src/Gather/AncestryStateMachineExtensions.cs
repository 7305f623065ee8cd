using System;
using System.Linq;
using System.Threading.Tasks;
using Stateless;

namespace DNAParse.Gather
{
    /// <summary>
    /// OnTrigger for the Ancestry processor's Stateless machine: an action that runs when the
    /// trigger is fired while the machine is in the configured state (or one of its substates).
    /// The state is kept, unless the same state also permits a transition on that trigger; then
    /// the action runs as the state is left by that transition. A parameter given to FireAsync
    /// is handed to the action.
    /// </summary>
    internal static class AncestryStateMachineExtensions
    {
        public static StateMachine<AncestryProcessor.State, AncestryProcessor.Trigger>.StateConfiguration OnTrigger<TArg>(
            this StateMachine<AncestryProcessor.State, AncestryProcessor.Trigger>.StateConfiguration cfg,
            AncestryProcessor.Trigger trigger, Func<TArg, Task> action)
            => Register(cfg, trigger, args => action(args.Length > 0 && args[0] is TArg arg ? arg : default));

        public static StateMachine<AncestryProcessor.State, AncestryProcessor.Trigger>.StateConfiguration OnTrigger(
            this StateMachine<AncestryProcessor.State, AncestryProcessor.Trigger>.StateConfiguration cfg,
            AncestryProcessor.Trigger trigger, Func<Task> action)
            => Register(cfg, trigger, _ => action());

        public static StateMachine<AncestryProcessor.State, AncestryProcessor.Trigger>.StateConfiguration OnTrigger(
            this StateMachine<AncestryProcessor.State, AncestryProcessor.Trigger>.StateConfiguration cfg,
            AncestryProcessor.Trigger trigger, Action action)
            => Register(cfg, trigger, _ => { action(); return Task.CompletedTask; });

        /// <summary>
        /// Goes on to <paramref name="target"/> as soon as this state has been entered (after its
        /// entry actions), like an initial transition, but to a sibling state, which Stateless's
        /// InitialTransition does not allow. The move is made by a trigger of its own, fired once
        /// the entering transition is done.
        /// </summary>
        public static StateMachine<AncestryProcessor.State, AncestryProcessor.Trigger>.StateConfiguration ThenEnter(
            this StateMachine<AncestryProcessor.State, AncestryProcessor.Trigger>.StateConfiguration cfg,
            AncestryProcessor.State target)
        {
            var entered = (AncestryProcessor.Trigger)(-1 - (int)cfg.State);
            var machine = cfg.Machine;
            return cfg.Permit(entered, target).OnEntry(() => { _ = machine.FireAsync(entered); });
        }

        private static StateMachine<AncestryProcessor.State, AncestryProcessor.Trigger>.StateConfiguration Register(
            StateMachine<AncestryProcessor.State, AncestryProcessor.Trigger>.StateConfiguration cfg,
            AncestryProcessor.Trigger trigger, Func<object[], Task> run)
        {
            var state = cfg.State;
            // Read on the first firing, when the whole machine has been configured.
            var permitsTransition = new Lazy<bool>(() => cfg.Machine.GetInfo().States
                .Where(s => Equals(s.UnderlyingState, state))
                .SelectMany(s => s.FixedTransitions)
                .Any(t => !t.IsInternalTransition && Equals(t.Trigger.UnderlyingTrigger, trigger)));

            return cfg
                .InternalTransitionAsyncIf(trigger, () => !permitsTransition.Value, t => run(t.Parameters ?? Array.Empty<object>()))
                .OnExitAsync(t => t.Trigger == trigger && t.Source == state ? run(t.Parameters ?? Array.Empty<object>()) : Task.CompletedTask);
        }
    }
}
