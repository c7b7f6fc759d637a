/*
 * Declares an empty sealed class with no members and no state.
 */
namespace Adjacency {
    
    internal sealed class SettingsHolder {
    }
}
