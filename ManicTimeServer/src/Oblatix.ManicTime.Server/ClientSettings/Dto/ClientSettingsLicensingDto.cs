/*
 * Holds a license string, serialized through a data contract under the member name "license".
 */
using System.Runtime.Serialization;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    [DataContract]
    public class ClientSettingsLicensingDto
    {
        [DataMember(Name = "license")]
        public string? License { get; set; }
    }
}
