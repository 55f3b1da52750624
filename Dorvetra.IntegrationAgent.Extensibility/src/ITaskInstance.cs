/*
 * The runnable form of a task; Run returns the outcome that Result also exposes.
 */
namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface ITaskInstance
    {
        #region Properties

        ITaskResult Result { get; }

        #endregion

        #region Methods

        ITaskResult Run();

        #endregion
    }
}
