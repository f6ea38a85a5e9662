/*
 * Mutable holder for nullable account name, identifier and subscription link.
 */
namespace JalneTro.Models;
    internal class AccountInfo
    {
        public string? Name { get; set; }
        public string? Account { get; set; }
        public string? SubscriptionUrl { get; set; }
    }
