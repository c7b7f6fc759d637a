namespace Teltazo.VPGATopLevelObjects;
/// <summary>
/// Identifies the persistence workflow stage being reported to a progress handler.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.documentoperationstage")]
public enum DocumentOperationStage {
   /// <summary>
   /// Preparing data for persistence.
   /// </summary>
   Preparing,
   /// <summary>
   /// Writing the persisted document header metadata.
   /// </summary>
   WritingHeader,
   /// <summary>
   /// Writing the persisted document payload.
   /// </summary>
   WritingDocument,
   /// <summary>
   /// Reading the persisted document header metadata.
   /// </summary>
   ReadingHeader,
   /// <summary>
   /// Reading the persisted document payload.
   /// </summary>
   ReadingDocument,
   /// <summary>
   /// Validating or finalizing loaded document data.
   /// </summary>
   Validating,
   /// <summary>
   /// The persistence workflow has completed.
   /// </summary>
   Completed
}
