/*
 * The shared shape of tasks and actions: an Id key, a numeric order and an on/off switch.
 */
using System;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface IOrderedConfigItem
    {
        #region Properties

        String Id { get; set; }
        Int32 Order { get; set; }
        Boolean Enabled { get; set; }

        #endregion
    }
}
