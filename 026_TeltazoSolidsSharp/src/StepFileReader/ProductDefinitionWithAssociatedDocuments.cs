/*
 * Extends ProductDefinition with a list of associated documents. It reuses the base class for the
 * formation and the context, and stores and resolves the document ids itself.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class ProductDefinitionWithAssociatedDocuments : ProductDefinition
{
    private List<long> _documentIds = [];

    internal ProductDefinitionWithAssociatedDocuments(long id)
        : base(id)
    {
        EntityType = "PRODUCT_DEFINITION_WITH_ASSOCIATED_DOCUMENTS";
        Id_Definition = "";
        Description = "";
    }

    /// <summary>
    /// Views the inherited Context as a ProductDefinitionContext. The getter gives null when
    /// Context holds another type, and the setter writes straight to Context.
    /// </summary>
    internal ProductDefinitionContext FrameOfReference 
    { 
        get => (Context as ProductDefinitionContext)!;
        set => Context = value;
    }
        
    internal List<Document> DocumentIds { get; set; } = [];

    internal void SetReferences(int formationId, int frameOfReferenceId, List<long> documentIds)
    {
        // The base class records the formation and frame-of-reference ids; the document ids are
        // kept here.
        base.SetReferences(formationId, frameOfReferenceId);
        _documentIds = documentIds;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Base references are resolved first, and then the document list is rebuilt. Only entities
        // that are Document are added, in id order.
        base.ResolveReferences(entityMap);
        
        DocumentIds.Clear();
        foreach (long docId in _documentIds)
        {
            if (entityMap.TryGetValue(docId, out StepEntity? docEntity))
            {
                if (docEntity is Document doc)
                {
                    DocumentIds.Add(doc);
                }
            }
        }
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id} PRODUCT_DEFINITION_WITH_ASSOCIATED_DOCUMENTS '{Description}' with {DocumentIds.Count} documents";
    }
}
