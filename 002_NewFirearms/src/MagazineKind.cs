using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NewFirearms
{
    /// <summary>
    /// Determines the kind of the magazine/tank. <br />
    /// Possible values: Regular, Pseudo, Battery.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MagazineKind
    {
        /// <summary>
        /// Regular magazine.
        /// </summary>
        Regular,
        /// <summary>
        /// Pseudo magazine.
        /// </summary>
        Pseudo,
        /// <summary>
        /// Battery magazine - powered weaponry.
        /// </summary>
        Battery
    }
}
