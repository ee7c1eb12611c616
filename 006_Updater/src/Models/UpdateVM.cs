/*
 * Holds the updater screen's text and flags for data binding. Each bound property routes its
 * setter through Set, which stores the value and raises PropertyChanged with the property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Updater.Models
{
    public class UpdateVM : INotifyPropertyChanged
    {
        /// <summary>
        /// These are backing fields. Write them through the properties, or bound views will not be
        /// notified.
        /// </summary>
        private string currentState, status, speedStr, remainStr, versionRemark;
        private bool isShowLogoutInput;

        public event PropertyChangedEventHandler PropertyChanged;

        public string CurrentState { get => currentState; set => Set(ref currentState, value); }
        public string Status { get => status; set => Set(ref status, value); }
        public string SpeedStr { get => speedStr; set => Set(ref speedStr, value); }
        public string RemainStr { get => remainStr; set => Set(ref remainStr, value); }
        public string VersionRemark { get => versionRemark; set => Set(ref versionRemark, value); }
        public bool IsShowLogoutInput { get => isShowLogoutInput; set => Set(ref isShowLogoutInput, value); }
        /// <summary>
        /// This auto-property raises no PropertyChanged, so a bound view does not see changes made
        /// from code.
        /// </summary>
        public string DeviceExitPassword { get; set; }

        /// <summary>
        /// CallerMemberName fills name with the calling property, for example "Status". The event
        /// fires on every set, even when the value is unchanged.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
