/*
 * Names the three database states, which XML serialization reads and writes under the service's
 * schema namespace.
 */
namespace ClassicService.DragnetService {
    using System.Xml.Serialization;
    using System.Web.Services.Protocols;
    using System.Web.Services;

    

    [XmlType(Namespace="http://www.vendor.example/schemas/dragnet")]
    public enum DbStatus {

        Inactive,

        System,

        User,
    }    
}
