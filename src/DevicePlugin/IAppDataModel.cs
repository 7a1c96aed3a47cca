using System;

namespace ObsaVio.DevicePlugin
{
    /// <summary>
    /// What the application shell offers the device models: refreshing them, showing a dialog for
    /// a view model and turning the UI off and on around long operations.
    /// </summary>
    public interface IAppDataModel
    {
        void UpdateModels();
        Nullable<bool> ShowDialog(object context);
        void EnableUI();
        void DisableUI();
        string ApplicationTitle { get; }
    }
}
