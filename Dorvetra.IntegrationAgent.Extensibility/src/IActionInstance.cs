/*
 * The runnable form of an action; Run returns the outcome that Result also exposes.
 */
namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface IActionInstance
    {
        #region Properties

        IActionResult Result { get; }

        #endregion

        #region Methods

        IActionResult Run();

        #endregion
    }
}
