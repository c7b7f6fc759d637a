// Stand-in for the kernel's message tables (IwMessages, RootMessages), whose texts are not part of
// the sources: each lookup returns its key, the way A.ac and StringTable return their argument.
namespace Teltazo.SolidsSharp.Curve
{
    internal enum ExceptionCode
    {
        IW_ME_INCONSISTENTDATA,
        IW_ME_INVDIST
    }

    internal static class IwMessages
    {
        internal static string GetMessage(ExceptionCode eCode) => eCode.ToString();
    }

    internal static class RootMessages
    {
        internal const string INFLECTION_SCALE_OUT_OF_RANGE = nameof(INFLECTION_SCALE_OUT_OF_RANGE);
        internal const string PERIODIC_NOT_SUPPORTED_2 = nameof(PERIODIC_NOT_SUPPORTED_2);

        internal static string getString(string sKey) => sKey;
    }
}
