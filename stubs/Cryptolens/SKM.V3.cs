// Stand-in for Cryptolens' licensing client (SKM.V3, assembly Cryptolens.Licensing), which NuGet doesn't
// serve here. It stands for a licence server that refuses: every look-up, activation and deactivation is
// refused, and no signed licence is ever read, so no key or licence comes out of it.

namespace Cryptolens.Licensing
{
    /// <summary>The client's own namespace, which 009 imports; the stand-in needs nothing from it.</summary>
    internal static class StandIn
    {
        internal const string Refusal = "No licence server is available: this stand-in refuses every request.";
    }
}

namespace SKM.V3
{
    public sealed class LicenseKey
    {
        public int ProductId { get; }
        public string Key { get; }
        public DateTime Created { get; }
        public DateTime Expires { get; }
        public DateTime SignDate { get; }
        public int Period { get; }
        public bool Block { get; }
        public bool F1 { get; }
        public bool F2 { get; }
        public bool F3 { get; }
        public bool F4 { get; }
        public bool F5 { get; }
        public bool F6 { get; }
        public bool F7 { get; }
        public bool F8 { get; }
        public List<DataObject> DataObjects { get; }
        public int MaxNoOfMachines { get; }
        public List<string> ActivatedMachines { get; }

        /// <summary>Reads a signed licence; null when its signature can't be verified, which here is always.</summary>
        public LicenseKey LoadFromString(string rsaPublicKey, string signedLicense) => null;
    }

    public sealed class DataObject
    {
        public string Name { get; }
        public long IntValue { get; }
    }
}

namespace SKM.V3.Models
{
    public enum ResultType
    {
        Success,
        Error
    }

    public class RawResponse
    {
        public ResultType Result { get; set; }
        public string Message { get; set; }
    }

    public sealed class DeactivateModel
    {
        public int ProductId { get; set; }
        public string Key { get; set; }
        public string MachineCode { get; set; }
        public bool Floating { get; set; }
        public string OSInfo { get; set; }
    }
}

namespace SKM.V3.Methods
{
    using Cryptolens.Licensing;
    using SKM.V3.Models;

    public static class Key
    {
        public static RawResponse GetKey(string token, int productId, string key, bool metadata = false, object options = null)
            => Refused();

        public static RawResponse Activate(string token, int productId, string key, string machineCode, bool metadata,
            int floatingTimeInterval, int maxOverdraft, string osInfo, string friendlyName, object options)
            => Refused();

        public static RawResponse Deactivate(string token, DeactivateModel model) => Refused();

        static RawResponse Refused() => new() { Result = ResultType.Error, Message = StandIn.Refusal };
    }

    public static class Helpers
    {
        /// <summary>No licence carries an activation here, so no machine is ever on one.</summary>
        public static bool IsOnRightMachine(LicenseKey license, string machineCode, bool isFloatingLicense, bool allowOverdraft)
            => false;
    }
}
