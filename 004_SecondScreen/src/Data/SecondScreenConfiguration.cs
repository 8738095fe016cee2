using System;
using System.ComponentModel;
using System.Linq;
using SecondScreen.Database;

namespace SecondScreen.Configuration
{
    /// <summary>
    /// The second screen's settings, one row each in the Settings table under the property's name.
    /// </summary>
    public class SecondScreenConfiguration
    {
        public int UDPPort { get; set; } = 5001;
        /// <summary>Seconds a sold/cancelled flash stays on screen.</summary>
        public int StatusFlashDelay { get; set; } = 3;
        /// <summary>Seconds an image or QR code stays on screen.</summary>
        public int ImageDisplayTime { get; set; } = 10;
        public bool VengoEnabled { get; set; } = false;
        public int VengoRatio { get; set; } = 0;
        public string VengoURI { get; set; } = "http://127.0.0.1:8080/vast";
        public string VengoOrg { get; set; } = string.Empty;
        public string VengoAdUnitId { get; set; } = string.Empty;
        /// <summary>The back office the middleware syncs with.</summary>
        public string BackOfficeUrl { get; set; } = "http://127.0.0.1:8080/";

        public SecondScreenConfiguration LoadFromDB()
        {
            using var db = new EFDBContext();
            foreach (var setting in db.Settings.ToList())
            {
                var property = GetType().GetProperty(setting.Name);
                if (property != null)
                    property.SetValue(this, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(setting.Value));
            }
            return this;
        }
    }
}
