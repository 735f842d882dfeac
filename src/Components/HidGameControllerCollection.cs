/*
 * Watches the system for HID gamepads, using HID usage page 1 and usage 5, and keeps one
 * controller object per device id. Added devices are created asynchronously, removed ones are
 * disposed and dropped, and updates refresh a device's information in place. Every change to the
 * list runs on the WPF dispatcher, and the notification overrides also marshal there. Dispose
 * disposes each device and stops the watcher but leaves the items in the list.
 */
using CalvaVo.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;

namespace CalvaVo.Components
{
    public sealed class HidGameControllerCollection : ObservableCollection<IHidGameController>, IDisposable
    {
        private const ushort UsagePageGenericDesktop = 1;
        private const ushort UsageIdGamePad = 5;

        private readonly DeviceWatcher watcher;
        /// <summary>
        /// Ids of devices whose controller objects are still being created; only the dispatcher
        /// touches this set.
        /// </summary>
        private readonly HashSet<string> pending = new();

        public HidGameControllerCollection()
        {
            var selector = HidDevice.GetDeviceSelector(UsagePageGenericDesktop, UsageIdGamePad);
            watcher = DeviceInformation.CreateWatcher(selector);

            // Watcher events arrive off the UI thread, so the list itself is changed on the
            // dispatcher, where the views read it. A device removed while it is still being
            // created leaves the pending set, and is then disposed instead of added.
            watcher.Added += async (s, e) =>
            {
                await Application.Current.Dispatcher.InvokeAsync(() => pending.Add(e.Id));
                var device = await IHidGameController.CreateFromDeviceInformationAsync(e);
                await Application.Current.Dispatcher.InvokeAsync(() => { if (pending.Remove(e.Id)) Add(device); else device.Dispose(); });
            };

            watcher.Removed += (s, e) => Application.Current.Dispatcher.InvokeAsync(() =>
            {
                pending.Remove(e.Id);
                var existing = this.FirstOrDefault(d => d.Information.Id == e.Id);
                if (existing != null)
                {
                    existing.Dispose();
                    Remove(existing);
                }
            });

            watcher.Updated += (s, e) => Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var existing = this.FirstOrDefault(d => d.Information.Id == e.Id);
                if (existing != null)
                {
                    existing.Information.Update(e);
                    // Setting the same instance raises a Replace notification, so bound views
                    // refresh the changed information.
                    SetItem(IndexOf(existing), existing);
                }
            });

            // Once started, the watcher also reports devices already present through Added.
            watcher.Start();
        }

        public void Dispose()
        {
            foreach(var d in this)
                d?.Dispose();
            watcher.Stop();
        }
        /// <summary>
        /// On the dispatcher the event is raised directly; from any other thread it is queued there
        /// and the caller does not wait.
        /// </summary>
        protected override async void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (Application.Current.Dispatcher.CheckAccess())
                base.OnCollectionChanged(e);
            else
                await Application.Current.Dispatcher.InvokeAsync(() => base.OnCollectionChanged(e));
        }

        protected override async void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (Application.Current.Dispatcher.CheckAccess())
                base.OnPropertyChanged(e);
            else
                await Application.Current.Dispatcher.InvokeAsync(() => base.OnPropertyChanged(e));
        }
    }
}
