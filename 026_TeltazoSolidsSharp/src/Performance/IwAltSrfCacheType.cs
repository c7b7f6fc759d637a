namespace Teltazo.SolidsSharp.Performance;

//  This enumeration type is used as an index into the silhouette cache array and
//  is returned from a busywork cache function to indicate the starting index
//  in the cache array.
//  To use an array index, rather than returning it, for traversing or creating the
//  alternate surface silhouette cache array.
[PersistedEnum("psiw.solidsharp.performance.iwaltsrfcachetype")]
public enum IwAltSrfCacheType
{
    /// <summary>
    /// Used as an array index, so Silhouette is 0 and TrimmedSilhouette is 1; reordering changes
    /// the cache layout.
    /// </summary>
    Silhouette,
    TrimmedSilhouette
}
