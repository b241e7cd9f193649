using System.Windows.Controls;

namespace Quabetix.Comdex.Fut.Flow
{
    /// <summary>
    /// The interface of the flow navigator.
    /// </summary>
    public interface IFlowNavigator
    {
        /// <summary>
        /// Go to the next step of the current flow
        /// </summary>
        /// <param name="step">
        /// The next step to go to.
        /// </param>
        void NextStep(Page step);

        /// <summary>
        /// Return to the previous step of the current flow
        /// </summary>
        void PreviousStep();

        /// <summary>
        /// Terminate the flow and send the user back to the start.
        /// </summary>
        void Exit();
    }
}
