using System;

namespace ObsaVio.DevicePlugin
{
    /// <summary>
    /// A discovered device as the shell sees it. Models are kept in sorted lists, so they compare
    /// by the device they stand for.
    /// </summary>
    public interface IDeviceModel : IComparable<IDeviceModel>
    {
        int[] SelfTestStatus { get; }
        UInt32 StandByTimer { get; set; }
        int DiagnosticPercent { get; }
        bool IsEncrypted { get; }
        bool HasAnyNotConfigured { get; }
        bool IsTBTConnection { get; }
        bool IsSecuritySet { get; }
        string PasswordGUID { get; set; }
        string PasswordHint { get; set; }
        bool ChangePassword(string currentPassword, string password);
        bool RemovePassword(string password);
        bool SetPassword(string password);
        bool Unlock(string password);
        string[] Volumes { get; }
        bool IsLockedOut { get; }
        bool IsLocked { get; set; }
        bool IsSecurityMismatched { get; }
        bool HasAnyDummyDiskLUN { get; }
        bool HasAnyJBODDiskLUN { get; }
        void UpdateModel();

        void CompletePendingOperation(IAppDataModel model);
        UInt64 Capacity { get; }
        bool WaitingForReEnumeration { get; }
        bool PendingOperation { get; }
    }
}
