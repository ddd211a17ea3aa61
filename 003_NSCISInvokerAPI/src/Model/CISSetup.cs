/*
 * A single configuration row in the "CIS Setup" table. It holds the invoker URL and the web
 * service URL, user name, password, partner agreement and API key. Because every property is
 * required, object initializers must set them all.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NS_CIS_Invoker_API.Model
{
    [Table("CIS Setup")]
    public class CISSetup
    {
        [Key]
        public required string Key { get; set; }

        [Column("NS CIS Invoker Url")]
        public required string NSCISInvokerUrl { get; set; }

        [Column("Oedup Webservice Url")]
        public required string CIPWebserviceUrl { get; set; }

        [Column("Oedup Username")]
        public required string CIPUsername { get; set; }

        [Column("Oedup Password")]
        public required string CIPPassword { get; set; }

        [Column("Oedup Partner Agreement")]
        public required string CIPPartnerAgreement { get; set; }

        /// <summary>
        /// This property has no Column attribute, so it maps by its property name.
        /// </summary>
        public required string CIPApiKey { get; set; }

    }
}
