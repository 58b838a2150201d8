/*
 * Plain data holders for a reseller record and its settings, with no logic of their own. A
 * Reseller bundles identity, client download links, skinning and encryption options, audit stamps
 * and mail settings, and it owns three nested objects: contact and address data, history retention
 * limits and a trial state. The Reseller constructor creates those three nested objects, so a
 * newly built instance never starts with them null.
 */
using System;

namespace OblaRo
{
    internal class MetaData
    {
        public string Address { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string HomePage { get; set; }
        public string Fax { get; set; }
        public string NameContact { get; set; }
        public string EmailContact { get; set; }
        public string MandrillKey { get; set; }
        public string MailServiceEmail { get; set; }
        public string EmailCountry { get; set; }
    }

    internal class HistoryCriterias
    {
        public int MaxDays { get; set; }
        public int MaxVersions { get; set; }
        public int KeepRestored { get; set; }
    }

    internal class Reseller
    {
        /// <summary>
        /// Creating the nested objects here means callers can write, for example,
        /// reseller.MetaData.City = "x" straight after construction without a null check. Each
        /// property still has a public setter, so any caller can later replace an object or set it
        /// to null.
        /// </summary>
        public Reseller()
        {
            MetaData = new MetaData();
            HistoryCriterias = new HistoryCriterias();
            TrialStatus = new TrialStatus();
        }

        public string ResellerId { get; set; }
        public string ExternalId { get; set; }
        public string ExternalPassword { get; set; }
        public string ParrentResellerId { get; set; }
        public string ProviderId { get; set; }
        public string Name { get; set; }
        public string ClientUrlPc { get; set; }
        public string ClientUrlMac { get; set; }
        public string ClientUrlIos { get; set; }
        public string ClientUrlAndroid { get; set; }
        public string ClientUrlWp { get; set; }
        public string ClientUrlHelp { get; set; }
        public MetaData MetaData { get; set; }

        public HistoryCriterias HistoryCriterias { get; set; }

        public string Subdomain { get; set; }
        public int SkinVersion { get; set; }
        public string ResellerHomepageUrl { get; set; }
        public string CompanyHomepageUrl { get; set; }
        public string BrowserClientHomepageUrl { get; set; }
        public string SkinnUrl { get; set; }

        /// <summary>
        /// The enum types used from here on are declared elsewhere. This class only stores their
        /// values.
        /// </summary>
        public ResellerStatus Status { get; set; }

        /// <summary>
        /// The audit fields pair a long stamp with a string naming who acted. Nothing in this file
        /// sets them or fixes the unit of the stamps.
        /// </summary>
        public long CreateTime { get; set; }
        public string CreatedBy { get; set; }
        public long UpdateTime { get; set; }
        public string UpdatedBy { get; set; }
        public long DeleteTime { get; set; }
        public string DeletedBy { get; set; }
        public long GlobalStamp { get; set; }
        public PartnerType PartnerType { get; set; }

        public SkinningLevel OwnSkinning { get; set; }
        public SkinningLevel SubSkinning { get; set; }
        public SkinningLevel CompanySkinning { get; set; }

        /// <summary>
        /// The compiler reports a warning at any use of the properties marked [Obsolete], but they
        /// are still ordinary get/set booleans that keep whatever is assigned. The SkinningLevel
        /// properties above are declared alongside them.
        /// </summary>
        [Obsolete]
        public bool AllowSkinning { get; set; }

        [Obsolete]
        public bool AllowSubSkinning { get; set; }

        [Obsolete]
        public bool AllowOwnSkinning { get; set; }

        [Obsolete]
        public bool DontAllowOwnSkinning { get; set; }

        [Obsolete]
        public bool DontAllowSubSkinning { get; set; }

        public string SkinningId { get; set; }

        public ResellerDesignType DesignType { get; set; }
        public bool AllowSubEncryption { get; set; }
        public bool AllowOwnEncryption { get; set; }
        public bool CompanyDefaultEncryption { get; set; }
        public Permission AllowCompanySetKey { get; set; }

        public bool EncryptionForced { get; set; }
        /// <summary>
        /// Nullable, so null is a distinct value meaning no language is set, apart from every enum
        /// member.
        /// </summary>
        public Language? Language { get; set; }
        public MailConfigurationType MailConfigurationType { get; set; }

        public string MailConfigurationId { get; set; }

        public CreationOrigin CreationOrigin { get; set; }

        public TrialStatus TrialStatus { get; set; }
    }

    /// <summary>
    /// Unlike the other classes in this file, TrialStatus is public. That lets it appear outside
    /// the assembly while Reseller and MetaData stay internal.
    /// </summary>
    public class TrialStatus
    {
        public bool ShouldCheck { get; set; }
        public long ExpireTick { get; set; }
    }
}
