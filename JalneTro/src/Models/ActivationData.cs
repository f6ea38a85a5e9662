/*
 * Mutable holder for nullable license, activation and hardware identifiers.
 */
namespace JalneTro.Models;
    internal class ActivationData
    {
        public string? LicenseKey { get; set; }
        public string? ActivationKey { get; set; }
        public string? HardwareId { get; set; }
    }
