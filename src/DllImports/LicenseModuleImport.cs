using CalvaVo.DllImports;
using CalvaVo.Utilities.Controls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CalvaVo
{
    /// <summary>
    /// Wraps the native licence module, which asks the licence server whether the API key is
    /// licensed and for which features and quotas.
    /// </summary>
    public class LicenseModuleImport
    {
        public static LicenseModuleImport Instance { get; } = new LicenseModuleImport();

        /// <summary>
        /// Quotas by name ("camera", "actor"); empty until GetQuotas fills it after a granted check.
        /// </summary>
        public static Dictionary<string, int> Quota { get; } = new Dictionary<string, int>();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CheckLicenseDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string apiKey);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetStringDelegate();

        private readonly CheckLicenseDelegate CheckLicense;
        private readonly GetStringDelegate GetLastLicenseError, GetLicenseStatusText, GetLicenseFeatures, GetLicenseQuotas;
        private bool _licensed;

        private LicenseModuleImport()
        {
            IntPtr hModule = Interop.LoadLibrary("LicenseModule");
            CheckLicense = Interop.GetDelegate<CheckLicenseDelegate>(hModule, "CheckLicense");
            GetLastLicenseError = Interop.GetDelegate<GetStringDelegate>(hModule, "GetLastLicenseError");
            GetLicenseStatusText = Interop.GetDelegate<GetStringDelegate>(hModule, "GetLicenseStatus");
            GetLicenseFeatures = Interop.GetDelegate<GetStringDelegate>(hModule, "GetLicenseFeatures");
            GetLicenseQuotas = Interop.GetDelegate<GetStringDelegate>(hModule, "GetLicenseQuotas");

            // A key entered in the preferences is checked at once.
            Mediator.Instance.Register("ApiKey", OnApiKey);
        }

        private static string Read(GetStringDelegate function) => function == null ? null : Marshal.PtrToStringUTF8(function());

        /// <summary>
        /// Asks the licence server about the saved API key.
        /// </summary>
        public Task<bool> checkCloudLicense()
        {
            string apiKey = AppSettings.Instance.Categories["License"]["ApiKey"].Value?.ToString();
            return Task.Run(() => Check(apiKey));
        }

        private bool Check(string apiKey)
        {
            return _licensed = CheckLicense != null && CheckLicense(apiKey ?? "") != 0;
        }

        /// <summary>
        /// Fills Quota from the module; nothing is granted without a licence.
        /// </summary>
        public void GetQuotas()
        {
            lock (Quota)
            {
                Quota.Clear();
                string quotas = _licensed ? Read(GetLicenseQuotas) : null;
                if (string.IsNullOrEmpty(quotas))
                    return;
                foreach (var quota in JsonConvert.DeserializeObject<Dictionary<string, int>>(quotas))
                    Quota[quota.Key] = quota.Value;
            }
        }

        public string GetLastError()
        {
            return CheckLicense == null ? "The licence module could not be loaded" : Read(GetLastLicenseError);
        }

        public string GetLicenseStatus()
        {
            return Read(GetLicenseStatusText) ?? GetLastError();
        }

        /// <summary>
        /// The licensed features, named as the plugins' Module; empty without a licence.
        /// </summary>
        public string[] GetFeatures()
        {
            string features = _licensed ? Read(GetLicenseFeatures) : null;
            return string.IsNullOrEmpty(features) ? Array.Empty<string>() : JsonConvert.DeserializeObject<string[]>(features);
        }

        private void OnApiKey(object setting)
        {
            if (Check((setting as Setting)?.Value?.ToString()))
            {
                GetQuotas();
                return;
            }
            Mediator.Instance.Notify("ShowToastNotification", new ToastNotificationData()
            {
                Title = "License",
                Message = GetLastError(),
                Duration = 10,
                ToastType = ToastType.Error
            });
        }
    }
}
