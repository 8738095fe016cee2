// Stand-in for the ad network client library (Vengo) the second screen's ads use: it asks the
// configured URI for a VAST document, downloads media, and logs play and tracking events. Only the
// members the second screen calls.
using System;
using System.IO;
using System.Net.Http;
using System.Xml.Serialization;

namespace Vengo
{
    public class VengoLibrary
    {
        public const string EVENT_START = "start";
        public const string EVENT_FIRST_QUARTILE = "firstQuartile";
        public const string EVENT_MIDPOINT = "midpoint";
        public const string EVENT_THIRD_QUARTILE = "thirdQuartile";
        public const string EVENT_COMPLETE = "complete";

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string uri;

        public VengoLibrary(string uri, string org, string adUnitId)
        {
            this.uri = $"{uri}{(uri.Contains('?') ? "&" : "?")}org={Uri.EscapeDataString(org ?? "")}&ad_unit_id={Uri.EscapeDataString(adUnitId ?? "")}";
        }

        /// <summary>
        /// The VAST document the ad server answers, or null when none can be had.
        /// </summary>
        public VAST AdRequest()
        {
            try
            {
                using var stream = http.GetStreamAsync(uri).GetAwaiter().GetResult();
                return (VAST)new XmlSerializer(typeof(VAST)).Deserialize(stream);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Ad request to {uri} failed");
                return null;
            }
        }

        public byte[] AdMedia(string url)
        {
            try
            {
                return http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Ad media {url} failed");
                return null;
            }
        }

        public void AdPlay(string adId) => logger.Info($"Ad play {adId}");

        public void AdTracking(string adId, string creativeId, string trackingEvent) => logger.Info($"Ad tracking {adId} {creativeId} {trackingEvent}");
    }

    [XmlRoot("VAST")]
    public class VAST
    {
        [XmlElement("Ad")]
        public VASTAD[] Ad { get; set; }
    }

    public class VASTAD
    {
        [XmlAttribute]
        public string id { get; set; }

        [XmlElement("InLine", typeof(VASTADInLine))]
        public object Item { get; set; }
    }

    public class VASTADInLine
    {
        [XmlArray("Creatives"), XmlArrayItem("Creative")]
        public VASTADInLineCreative[] Creatives { get; set; }
    }

    public class VASTADInLineCreative
    {
        [XmlAttribute]
        public string id { get; set; }

        [XmlElement("Linear", typeof(VASTADInLineCreativeLinear))]
        public object Item { get; set; }
    }

    public class VASTADInLineCreativeLinear
    {
        [XmlArray("MediaFiles"), XmlArrayItem("MediaFile")]
        public VASTADInLineCreativeLinearMediaFile[] MediaFiles { get; set; }
    }

    public class VASTADInLineCreativeLinearMediaFile
    {
        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public string type { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
