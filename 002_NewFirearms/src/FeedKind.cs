using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace NewFirearms
{
    /// <summary>
    /// Specifies the kind of ammunition feed. <br />
    /// Possible values: Magazine, Tube, Barrel, Revolver, Battery.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FeedKind
    {
        /// <summary>
        /// Magazine-fed.
        /// </summary>
        Magazine = 1,
        /// <summary>
        /// Tube-fed (shotgun style).
        /// </summary>
        Tube = 2,
        /// <summary>
        /// Barrel-fed / break-action (shotgun style).
        /// </summary>
        Barrel = 3,
        /// <summary>
        /// Revolver.
        /// </summary>
        Revolver = 4,
        /// <summary>
        /// Battery-powered.
        /// </summary>
        Battery = 5,
    }
}
