/// <summary>
/// Adds nothing to the base shader, and its constructor sets no fields.
/// </summary>
public class WaxShader : EmbeddedShader
{
  public WaxShader()
  {
  }
}
