/*
 * Sorts bridge operation names into read, mutation and presentation groups by exact,
 * case-sensitive string match. Any name not listed makes every predicate return false. The server
 * calls IsMutation to decide which requests get a stored receipt that can be replayed under the
 * same request id. Some names belong to more than one group, so the predicates overlap rather than
 * partition.
 */
namespace PowerSurfacing.Automation;

public static class BridgeOperations
{
    public static bool IsSketchRead(string operation) => operation
        is "list_sketch_commands" or "describe_sketch_command" or "list_sketches" or "get_sketch" or "get_sketch_reference_geometry";

    public static bool IsSketchMutation(string operation) => operation
        is "execute_sketch_command";

    public static bool IsSubDRead(string operation) => operation
        is "list_subd_commands" or "describe_subd_command" or "get_subd" or "get_subd_topology";

    public static bool IsSubDMutation(string operation) => operation
        is "create_subd" or "execute_subd_command" or "undo_subd" or "redo_subd";

    public static bool IsAnimationRead(string operation) => operation
        is "list_animation_commands" or "describe_animation_command" or "list_animations" or "get_animation";

    public static bool IsAnimationMutation(string operation) => operation
        is "execute_animation_command";

    /// <summary>
    /// All six names here also appear in a presentation group: the three getters in
    /// IsPresentationRead, and the setters and starts in IsPresentationMutation.
    /// </summary>
    public static bool IsAnimationPresentation(string operation) => operation
        is "get_animation_preview_settings" or "set_animation_preview_settings"
           or "start_animation_preview" or "get_animation_render_settings"
           or "set_animation_render_settings" or "start_animation_render";

    public static bool IsPresentationRead(string operation) => operation
        is "get_import_options" or "list_materials" or "get_job_status" or "get_viewport" or "get_vulkan_settings"
           or "get_render_settings" or "get_hdri_settings" or "get_animation_preview_settings" or "get_animation_render_settings"
           or "get_render_image";

    public static bool IsPresentationMutation(string operation) => operation
        is "close_document" or "import_cad" or "cancel_job" or "import_model" or "set_viewport" or "start_render" or "import_solidworks"
           or "set_hdri_settings" or "import_material" or "assign_material" or "set_vulkan_settings" or "set_render_settings"
           or "set_animation_preview_settings" or "start_animation_preview" or "set_animation_render_settings" or "start_animation_render"
           or "import_hdri";

    /// <summary>
    /// Read groups are never consulted, so "get_animation_preview_settings" yields false while
    /// "set_animation_preview_settings" yields true. The three primitive and undo names belong to
    /// no group and count as mutations only here. Undo and redo of SubD also count, so each is
    /// recorded and replayable by request id.
    /// </summary>
    public static bool IsMutation(string operation) => IsSketchMutation(operation) || IsSubDMutation(operation) || IsPresentationMutation(operation) || IsAnimationMutation(operation)
                                                       || operation is "create_primitive" or "update_primitive" or "undo_last_change";
}
