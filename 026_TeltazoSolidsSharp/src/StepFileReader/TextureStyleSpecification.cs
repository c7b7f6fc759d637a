/*
 * A TEXTURE_STYLE_SPECIFICATION with a single reference to a texture map, stored as an id and
 * resolved later from the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class TextureStyleSpecification(long id) : StepEntity(id, "TEXTURE_STYLE_SPECIFICATION")
{
    private int _textureMapId;

    internal StepEntity TextureMap { get; set; } = null!;

    internal void SetReferences(int textureMapId)
    {
        _textureMapId = textureMapId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (entityMap.TryGetValue(_textureMapId, out StepEntity? textureMap))
        {
            TextureMap = textureMap;
        }
    }

    internal override string ToDisplayString()
    {
        // Shows the map's entity type, or "Unknown" while TextureMap is null.
        return $"TEXTURE_STYLE_SPECIFICATION with map: {TextureMap?.EntityType ?? "Unknown"}";
    }
}
