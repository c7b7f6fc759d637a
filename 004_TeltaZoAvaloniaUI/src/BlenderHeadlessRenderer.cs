/*
 * Holds two Python programs for Blender's bpy API as raw string constants, together with the
 * stdout prefixes that mark their machine-readable lines. The discovery script lists every render
 * engine Blender offers, including engines registered by add-ons, and prints them as one JSON
 * line. The session script runs as a main module. It prints a ready line, then handles one JSON
 * command per stdin line and answers each with a result line that echoes the request id. Its
 * render command builds and renders a scene from a glTF job file in progressive sample stages; its
 * postprocess command regrades cached EXR layers without tracing the model again. Each prefix
 * constant repeats a literal written inside the script text, because raw string literals
 * interpolate nothing, so a prefix and its script must be changed together.
 */
using Avalonia;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Runs Blender as a headless renderer. LuxCore is BlendLuxCore
    /// inside Blender. Other supported engines use Blender's native renderers.
    /// </summary>
    internal static partial class BlenderHeadlessRenderer
    {
        /// <summary>
        /// Starts the line that the session script's preview function prints after each finished
        /// sample stage: the prefix, the stage's sample count, a colon, then the image path. For
        /// example, a 16-sample stage of render.png (target above 16) prints the prefix, "16:" and
        /// render_16_samples.png, while the final stage reports the job's own image path. The path
        /// can hold colons of its own, such as a drive letter, so only the first colon after the
        /// count separates the two fields.
        /// </summary>
        private const string PreviewPrefix = "VPGA_PREVIEW:";
        /// <summary>
        /// Marks the single line the discovery script prints. The JSON after it has "Version",
        /// formed as "Blender " plus bpy.app.version_string, and "Engines", a list of objects with
        /// "Id" and "DisplayName". The list is sorted by lowercased display name and then by id.
        /// The line is printed with flush=True, so it arrives as soon as the script ends and does
        /// not wait for Blender to exit.
        /// </summary>
        private const string RenderEngineDiscoveryPrefix = "VPGA_RENDER_ENGINES:";
        /// <summary>
        /// Matches the first line the session script's command loop prints, the prefix followed by
        /// "1", before it reads any stdin. The script emits it only once per process, so it signals
        /// that bpy, the helper functions and the module-level GPU failure sets are in place and
        /// commands can be sent.
        /// </summary>
        private const string RenderSessionReadyPrefix = "VPGA_RENDER_READY:";
        /// <summary>
        /// Marks the reply the session script sends for each non-empty stdin line: JSON with
        /// RequestId, Success and Error. RequestId is an empty string when the line is not valid
        /// JSON or has no id. Error is the exception text, or empty on success; the traceback goes
        /// to stderr, not to this line. A "shutdown" command is answered with Success true, and the
        /// loop then returns, so no further replies follow.
        /// </summary>
        private const string RenderSessionResultPrefix = "VPGA_RENDER_RESULT:";
        /// <summary>
        /// Process-wide flag that starts false; because it is static, every caller of this class
        /// shares the one value.
        /// </summary>
        private static bool renderSessionShutdownRegistered;

        /// <summary>
        /// Builds an id-to-name map from two sources. The first is the items of the scene's render
        /// engine enum property. The second is a recursive walk over every Python subclass of
        /// bpy.types.RenderEngine, so subclasses of subclasses are found too. A subclass with a
        /// non-empty bl_idname adds or overwrites its entry with bl_label, or with the id when the
        /// label is empty. Sorting uses (lowercased name, id): "Cycles" and "EEVEE" order by
        /// "cycles" &lt; "eevee", and two engines both labelled "Test" fall back to their ids.
        /// </summary>
        private const string BlenderRenderEngineDiscoveryScript = """
import bpy
import json


engines = {}
for item in bpy.context.scene.render.bl_rna.properties["engine"].enum_items:
    if item.identifier:
        engines[item.identifier] = item.name or item.identifier


def collect_render_engine_subclasses(base_type):
    for render_engine in base_type.__subclasses__():
        engine_id = getattr(render_engine, "bl_idname", "")
        if engine_id:
            engines[engine_id] = getattr(render_engine, "bl_label", "") or engine_id
        collect_render_engine_subclasses(render_engine)


collect_render_engine_subclasses(bpy.types.RenderEngine)
payload = {
    "Version": "Blender " + bpy.app.version_string,
    "Engines": [
        {"Id": engine_id, "DisplayName": display_name}
        for engine_id, display_name in sorted(
            engines.items(), key=lambda item: (item[1].lower(), item[0]))
    ],
}
print("VPGA_RENDER_ENGINES:" + json.dumps(payload), flush=True)
""";
        /// <summary>
        /// Module-level state lives for the whole session process, not for one job.
        /// failed_cycles_gpu_backends and failed_luxcore_gpu_types collect backends that raised
        /// during a render, and every later configure call excludes them, so a backend that failed
        /// once is never retried until the process restarts. current_render_stage is the dict that
        /// begin_render_stage prints. It starts at "Rendering", 40 to 44, without SampleOffset or
        /// SampleTarget keys, and set_render_stage replaces it whole before each render phase.
        /// </summary>
        private const string BlenderPythonScript = """
import bpy
import json
import math
import os
import sys
import traceback
from mathutils import Matrix, Vector


failed_cycles_gpu_backends = set()
failed_luxcore_gpu_types = set()
current_render_stage = {"Name": "Rendering", "Start": 40, "End": 44}


def progress(percent, message):
    print(f"VPGA_PROGRESS:{percent}:{message}", flush=True)


def set_render_stage(name, start, end, sample_offset=0, sample_target=0):
    global current_render_stage
    current_render_stage = {"Name": name, "Start": start, "End": end,
                            "SampleOffset": sample_offset, "SampleTarget": sample_target}


def begin_render_stage(scene):
    stage = dict(current_render_stage)
    tree = scene.compositing_node_group if hasattr(scene, "compositing_node_group") else scene.node_tree
    stage["Outputs"] = 1 + (sum(1 for node in tree.nodes if node.bl_idname == "CompositorNodeOutputFile" and not node.mute)
                            if tree is not None and scene.render.use_compositing else 0)
    print("VPGA_STAGE:" + json.dumps(stage), flush=True)


def finish_render_stage():
    print("VPGA_STAGE_DONE", flush=True)


def preview(samples, image_path):
    print(f"VPGA_PREVIEW:{samples}:{image_path}", flush=True)


def load_job(job_path):
    with open(job_path, "r", encoding="utf-8") as stream:
        return json.load(stream)


def create_empty_scene():
    scene = bpy.context.scene
    scene.name = "Power Surfacing Scene"
    scene.world = None
    for data_object in list(bpy.data.objects):
        bpy.data.objects.remove(data_object, do_unlink=True)
    for other_scene in list(bpy.data.scenes):
        if other_scene != scene:
            bpy.data.scenes.remove(other_scene)
    for data_collection in (
            bpy.data.meshes, bpy.data.materials,
            bpy.data.cameras, bpy.data.lights, bpy.data.images,
            bpy.data.worlds):
        for data_block in list(data_collection):
            if data_block.users == 0:
                data_collection.remove(data_block)
    return scene


def available_render_engine_ids():
    engine_ids = {
        item.identifier
        for item in bpy.context.scene.render.bl_rna.properties["engine"].enum_items
        if item.identifier
    }

    def collect_subclasses(base_type):
        for render_engine in base_type.__subclasses__():
            engine_id = getattr(render_engine, "bl_idname", "")
            if engine_id:
                engine_ids.add(engine_id)
            collect_subclasses(render_engine)

    collect_subclasses(bpy.types.RenderEngine)
    return engine_ids


def configure_cycles_cpu(scene):
    scene.cycles.device = "CPU"
    addon = bpy.context.preferences.addons.get("cycles")
    if addon is None:
        return
    preferences = addon.preferences
    try:
        preferences.get_devices()
        for device in preferences.devices:
            device.use = device.type == "CPU"
    except Exception as error:
        print(f"Unable to configure Cycles CPU devices: {error}", flush=True)


def configure_cycles_gpu(scene, excluded_backends=None):
    addon = bpy.context.preferences.addons.get("cycles")
    if addon is None:
        configure_cycles_cpu(scene)
        return False, "Cycles GPU support is unavailable; using CPU.", None

    preferences = addon.preferences
    excluded_backends = set(excluded_backends or ()) | failed_cycles_gpu_backends
    backend_device_types = (
        ("CUDA", {"CUDA"}),
        ("OPTIX", {"OPTIX"}),
        ("HIP", {"HIP"}),
        ("ONEAPI", {"ONEAPI"}),
        ("METAL", {"METAL"}),
    )
    for backend, device_types in backend_device_types:
        if backend in excluded_backends:
            continue
        try:
            preferences.compute_device_type = backend
            preferences.get_devices()
        except Exception:
            continue

        selected_names = []
        for device in preferences.devices:
            selected = device.type.upper() in device_types
            device.use = selected
            if selected:
                selected_names.append(device.name)
        if selected_names:
            scene.cycles.device = "GPU"
            unique_names = ", ".join(dict.fromkeys(selected_names))
            return True, f"Using Cycles {backend} GPU: {unique_names}.", backend

    configure_cycles_cpu(scene)
    return False, "No compatible Cycles GPU was available; using CPU.", None


def configure_luxcore_cpu(scene):
    if not hasattr(scene, "luxcore"):
        return
    scene.luxcore.config.device = "CPU"
    scene.luxcore.devices.use_native_cpu = True


def configure_luxcore_gpu(scene, excluded_gpu_types=None):
    if not hasattr(scene, "luxcore"):
        return False, "LuxCore GPU support is unavailable; using CPU.", None
    try:
        excluded_gpu_types = (
            set(excluded_gpu_types or ()) | failed_luxcore_gpu_types)
        device_settings = scene.luxcore.devices
        device_settings.update_devices_if_necessary()
        devices = list(device_settings.devices)
        gpu_types = {device.type for device in devices if device.type.endswith("_GPU")}
        preferred_type = next(
            (device_type for device_type in ("CUDA_GPU", "OPENCL_GPU")
             if device_type in gpu_types and device_type not in excluded_gpu_types), None)
        if preferred_type is None:
            configure_luxcore_cpu(scene)
            return False, "No compatible LuxCore GPU was available; using CPU.", None

        selected_names = []
        for device in devices:
            device.enabled = device.type == preferred_type
            if device.enabled:
                selected_names.append(device.name)
        device_settings.use_native_cpu = False
        scene.luxcore.config.engine = "PATH"
        scene.luxcore.config.device = "OCL"
        unique_names = ", ".join(dict.fromkeys(selected_names))
        return True, f"Using LuxCore {preferred_type} GPU: {unique_names}.", preferred_type
    except Exception as error:
        print(f"Unable to configure LuxCore GPU devices: {error}", flush=True)
        configure_luxcore_cpu(scene)
        return False, "LuxCore GPU setup failed; using CPU.", None


def configure_render_device(scene, engine_id):
    if engine_id == "CYCLES":
        return configure_cycles_gpu(scene)
    if engine_id == "LUXCORE":
        return configure_luxcore_gpu(scene)
    if engine_id.startswith("BLENDER_EEVEE") or engine_id == "BLENDER_WORKBENCH":
        return True, f"{engine_id} uses Blender's GPU renderer.", engine_id
    return False, f"{engine_id} manages its own render device.", None


def cycles_preview_stages(target):
    target = max(1, int(target))
    stages = []
    value = 4
    while value < target:
        stages.append(value)
        value *= 2
    return stages + [target]


class CyclesSampleAccumulator:
    # Job-local scene-linear passes; never average denoised/display-space images.
    def __init__(self, target, pass_names=None):
        self.target = int(target)
        self.completed = 0
        self.layers = {}
        self.pass_names = pass_names

    def combine(self, engine, layer_name, batch_count):
        import numpy as np
        result = engine.get_result()
        layer = result.layers.get(layer_name)
        if layer is None:
            raise RuntimeError(f"Cycles did not return render layer {layer_name}.")

        def read(render_pass):
            pixels = np.empty(len(render_pass.rect) * render_pass.channels, dtype=np.float32)
            render_pass.rect.foreach_get(pixels)
            return pixels.reshape(-1, render_pass.channels)

        sample_pass = layer.passes.get("Debug Sample Count")
        if sample_pass is None:
            raise RuntimeError("Cycles did not return per-pixel sample counts for accumulation.")
        # Cycles stores this pass as actual samples / requested batch samples.
        counts = read(sample_pass) * batch_count
        if not np.all(np.isfinite(counts)) or np.any(counts < 0) or not np.any(counts > 0):
            raise RuntimeError("Cycles returned invalid sample counts; this batch was not accumulated.")
        previous = self.layers.get(layer_name)
        size = (result.resolution_x, result.resolution_y)
        if previous is not None and previous["size"] != size:
            raise RuntimeError("Render dimensions changed during sample accumulation.")
        total = counts if previous is None else previous["counts"] + counts
        weight = np.divide(counts, total, out=np.zeros_like(counts), where=total > 0)
        passes = {}
        selected = [p for p in layer.passes if p.name != "Debug Sample Count"
                    and (self.pass_names is None or p.name in self.pass_names)]
        if not any(p.name == "Combined" for p in selected):
            raise RuntimeError("Cycles did not return the Combined pass for accumulation.")
        if previous is not None and set(previous["passes"]) != {p.name for p in selected}:
            raise RuntimeError("Render passes changed during sample accumulation.")
        crypto = {}
        current = {p.name: read(p) for p in selected}
        if previous is not None and any(p.name.startswith("Crypto") for p in selected):
            from blender_capture import merge_crypto
            crypto = merge_crypto({p.name: current[p.name] for p in selected if p.name.startswith("Crypto")}, previous["passes"], weight)
        for index, render_pass in enumerate(selected):
            pixels = current[render_pass.name]
            if previous is not None:
                old = previous["passes"][render_pass.name]
                if old.shape != pixels.shape:
                    raise RuntimeError("Render pass dimensions changed during accumulation.")
                if render_pass.name in crypto:
                    pixels = crypto[render_pass.name]
                elif render_pass.name in {"Depth", "Position", "IndexMA", "IndexOB", "Object Index", "Material Index"}:
                    pixels = old.copy()
                elif render_pass.name in {component + " " + kind for component in ("Diffuse", "Glossy", "Transmission") for kind in ("Direct", "Indirect")}:
                    # These passes are color-divided. Average colored radiance,
                    # then divide by the new color so compositing still adds up.
                    key = render_pass.name.rsplit(" ", 1)[0] + " Color"
                    old_color = previous["passes"][key]
                    new_color = current[key]
                    color = old_color + (new_color - old_color) * weight
                    lit = old * old_color * (1-weight) + pixels * new_color * weight
                    pixels = np.divide(lit, color, out=np.zeros_like(lit), where=color != 0)
                elif render_pass.name.startswith(("Debug BVH", "Debug Ray", "Debug Render Time")):
                    pixels += old
                else:
                    # As in Cycles' native EXR merger, the exposed Shadow
                    # Catcher ratio is averaged too. Its internal numerator /
                    # denominator are not exposed, so low-sample shadow noise
                    # can differ from a one-shot ratio of accumulated light.
                    pixels = old + (pixels - old) * weight
            render_pass.rect.foreach_set(pixels.ravel())
            passes[render_pass.name] = pixels
            print("VPGA_ACCUMULATE:" + json.dumps({
                "Percent": (index + 1) * 100 / len(selected),
                "Detail": f"Combining {self.completed + batch_count} samples — {render_pass.name}"}), flush=True)
        # Compositor RLayers now sees the cumulative raw passes, including
        # denoising guides, contact-occlusion AOVs and the native shadow catcher.
        sample_pass.rect.foreach_set((total / (self.completed + batch_count)).ravel())
        engine.update_result(result)
        return {"size": size, "counts": total, "passes": passes}


def render_cycles_batch(scene, accumulator, end_samples, render_uses_gpu, render_backend):
    import cycles
    start = accumulator.completed
    count = int(end_samples) - start
    if count <= 0 or end_samples > accumulator.target:
        raise RuntimeError("Invalid or overlapping Cycles sample range.")
    settings = scene.cycles
    original = (settings.samples, settings.use_sample_subset, settings.sample_offset,
                settings.sample_subset_length)
    count_flags = [(layer, layer.cycles.pass_debug_sample_count) for layer in scene.view_layers]
    first_layer_name = next(layer.name for layer, _ in count_flags if layer.use)
    original_render = cycles.engine.render
    pending = {}
    capture_errors = []

    def capture(engine, depsgraph):
        # This callback runs after the native sampler returns, before Blender
        # denoises/composites/saves. No timer, render thread or live buffer reads.
        name = depsgraph.view_layer.name
        if name == first_layer_name:
            pending.clear()
            capture_errors.clear()
        original_render(engine, depsgraph)
        if engine.test_break():
            return
        try:
            pending[name] = accumulator.combine(engine, name, count)
        except Exception as error:
            # Blender can swallow Python render-engine exceptions. Propagate it
            # explicitly below, rather than publishing an uncombined preview.
            capture_errors.append(str(error))

    try:
        settings.samples = accumulator.target  # Keep the sampling pattern fixed.
        settings.use_sample_subset = True
        settings.sample_offset = start
        settings.sample_subset_length = count
        for layer, _ in count_flags:
            layer.cycles.pass_debug_sample_count = True
            layer.update_render_passes()
        cycles.engine.render = capture
        render_uses_gpu, render_backend = render_with_gpu_fallback(
            scene, "CYCLES", render_uses_gpu, render_backend)
        if capture_errors or not pending:
            raise RuntimeError("Unable to accumulate Cycles samples: " +
                               ("; ".join(capture_errors) or "no completed render layer"))
        # Commit only after the whole render, including output writes, succeeds.
        # GPU retries combine against the same previous state, never twice.
        accumulator.layers = pending
        accumulator.completed = int(end_samples)
        print(f"VPGA_SAMPLES_COMMITTED:{start}:{end_samples}:{accumulator.target}", flush=True)
        return render_uses_gpu, render_backend
    finally:
        cycles.engine.render = original_render
        (settings.samples, settings.use_sample_subset, settings.sample_offset,
         settings.sample_subset_length) = original
        for layer, flag in count_flags:
            layer.cycles.pass_debug_sample_count = flag
            layer.update_render_passes()


def render_raw_with_gpu_fallback(scene, engine_id, render_uses_gpu, render_backend):
    attempted_backends = set()
    while True:
        try:
            # LuxCore can report a failed RTX context only in its native log and
            # still return a corrupted frame without raising a Blender error.
            native_errors = []
            log = next((getattr(module, "LuxCoreLog", None)
                        for name, module in list(sys.modules.items())
                        if name.endswith("blendluxcore.utils.log")), None)
            log_preferences = []
            def detect_native_error(message):
                if ("unable to create optix context" in message.lower()
                        or "error initializing rtx library" in message.lower()):
                    native_errors.append(message)
            monitor_luxcore = engine_id == "LUXCORE" and render_uses_gpu and log is not None
            try:
                if monitor_luxcore:
                    log.add_listener(detect_native_error)
                    for addon in bpy.context.preferences.addons:
                        preferences = addon.preferences
                        if hasattr(preferences, "display_luxcore_logs"):
                            log_preferences.append((preferences, preferences.display_luxcore_logs))
                            preferences.display_luxcore_logs = True
                begin_render_stage(scene)
                bpy.ops.render.render(write_still=True)
            finally:
                if monitor_luxcore:
                    log.remove_listener(detect_native_error)
                    for preferences, original_value in log_preferences:
                        preferences.display_luxcore_logs = original_value
            if native_errors:
                raise RuntimeError(native_errors[0])
            finish_render_stage()
            return render_uses_gpu, render_backend
        except RuntimeError as error:
            if not render_uses_gpu or engine_id not in {"CYCLES", "LUXCORE"}:
                raise

            failed_backend = render_backend
            print(f"{failed_backend} GPU render failed: {error}", flush=True)
            attempted_backends.add(failed_backend)
            if engine_id == "CYCLES":
                failed_cycles_gpu_backends.add(failed_backend)
                render_uses_gpu, device_status, render_backend = (
                    configure_cycles_gpu(scene, attempted_backends))
            else:
                failed_luxcore_gpu_types.add(failed_backend)
                render_uses_gpu, device_status, render_backend = (
                    configure_luxcore_gpu(scene, attempted_backends))

            if render_uses_gpu:
                print(f"VPGA_DEVICE:{failed_backend} failed; {device_status}", flush=True)
                continue

            print(f"VPGA_DEVICE:All {engine_id} GPU backends failed; using {engine_id} CPU", flush=True)
            if hasattr(scene.render, "compositor_denoise_device"):
                scene.render.compositor_denoise_device = "CPU"
            begin_render_stage(scene)
            bpy.ops.render.render(write_still=True)
            finish_render_stage()
            return False, None


def mesh_bounds():
    minimum = Vector((math.inf, math.inf, math.inf))
    maximum = Vector((-math.inf, -math.inf, -math.inf))
    found = False
    for obj in bpy.context.scene.objects:
        if obj.type != "MESH" or not obj.data.vertices:
            continue
        for corner in obj.bound_box:
            point = obj.matrix_world @ Vector(corner)
            minimum.x = min(minimum.x, point.x)
            minimum.y = min(minimum.y, point.y)
            minimum.z = min(minimum.z, point.z)
            maximum.x = max(maximum.x, point.x)
            maximum.y = max(maximum.y, point.y)
            maximum.z = max(maximum.z, point.z)
        found = True
    if not found:
        # An animation frame can legitimately have every object's opacity at zero.
        return Vector((-0.5, -0.5, -0.5)), Vector((0.5, 0.5, 0.5))
    return minimum, maximum


def rotate_turntable_objects(scene, job, minimum, maximum):
    angle = float(job.get("TurntableAngleDegrees", 0))
    axis = job.get("TurntableAxis", "Z")
    if not math.isfinite(angle) or axis not in {"X", "Y", "Z"}:
        raise ValueError("Invalid turntable angle or axis.")
    if angle == 0:
        return
    pivot = (minimum + maximum) * 0.5
    transform = (Matrix.Translation(pivot) @ Matrix.Rotation(math.radians(angle), 4, axis)
                 @ Matrix.Translation(-pivot))
    roots = set()
    for obj in scene.objects:
        if obj.type == "MESH":
            while obj.parent is not None:
                obj = obj.parent
            roots.add(obj)
    # Rotate each imported hierarchy once, never the camera, world or generated
    # floor. Every frame starts from the same exported snapshot, not the last pose.
    originals = [(obj, obj.matrix_world.copy()) for obj in roots]
    for obj, original in originals:
        obj.matrix_world = transform @ original
    bpy.context.view_layer.update()
    print(f"Turntable: {angle:g} degrees about {axis}, pivot={tuple(pivot)}", flush=True)


def render_sample_stages(job):
    target = max(1, int(job["Samples"]))
    return cycles_preview_stages(target) if job.get("ProgressivePreviews", True) else [target]


def hdri_luminance_statistics(image, percentile=99.0):
    # Blender exposes image pixels in scene-linear space. Use a single Rec.709
    # luminance divisor, never independent RGB divisors or a display transform.
    # Equirectangular rows cover different solid angles on the environment sphere.
    import numpy as np
    percentile = float(percentile)
    if not math.isfinite(percentile) or not 0.0 <= percentile <= 100.0:
        raise ValueError("The diffuse HDRI percentile must be finite and between 0 and 100.")
    width, height = image.size
    channels = image.channels
    if width < 1 or height < 1 or channels < 3:
        raise RuntimeError("The lighting HDRI does not contain readable RGB pixels.")
    pixels = np.empty(width * height * channels, dtype=np.float32)
    image.pixels.foreach_get(pixels)
    rgb = pixels.reshape(height, width, channels)[:, :, :3]
    if not np.isfinite(rgb).all():
        raise RuntimeError("The lighting HDRI contains non-finite RGB values.")
    # The normalization percentile counts every pixel equally, as requested;
    # only the diagnostic mean uses spherical-area weights. Keep luminance in
    # a separate array so percentile partitioning never modifies the source RGB.
    pixel_luminance = np.empty((height, width), dtype=np.float64)
    row_luminance = np.empty(height, dtype=np.float64)
    minimum = float("inf")
    maximum = float("-inf")
    for first in range(0, height, 128):
        luminance = np.einsum("yxc,c->yx", rgb[first:first + 128],
                              (0.2126, 0.7152, 0.0722), dtype=np.float64, optimize=False)
        pixel_luminance[first:first + 128] = luminance
        row_luminance[first:first + 128] = luminance.mean(axis=1)
        minimum = min(minimum, float(luminance.min()))
        maximum = max(maximum, float(luminance.max()))
    weights = np.sin(math.pi * (np.arange(height) + 0.5) / height)
    # Release the copied RGBA buffer before partitioning the luminance array.
    del rgb, pixels
    cutoff = float(np.percentile(pixel_luminance, percentile, overwrite_input=True))
    return {"mean": max(0.0, float(np.dot(row_luminance, weights) / weights.sum())),
            "minimum": minimum, "maximum": maximum,
            "midpoint": max(0.0, (minimum + maximum) * 0.5),
            "percentile": percentile, "percentile_luminance": max(0.0, cutoff)}


def hdri_mean_luminance(image):
    return hdri_luminance_statistics(image)["mean"]


def create_thresholded_diffuse_hdri(image, cutoff):
    # Process original texels before texture filtering. Applying a shader-level
    # threshold to interpolated RGB would move/alter the bright-light boundary.
    import numpy as np
    if not math.isfinite(cutoff) or cutoff < 0:
        raise ValueError("The diffuse HDRI cutoff must be finite and nonnegative.")
    width, height = image.size
    channels = image.channels
    if width < 1 or height < 1 or channels < 3:
        raise ValueError("The diffuse HDRI does not contain readable RGB pixels.")
    pixels = np.empty(width * height * channels, dtype=np.float32)
    image.pixels.foreach_get(pixels)
    pixels = pixels.reshape(height, width, channels)
    if channels == 4:
        rgba = pixels
    else:
        rgba = np.ones((height, width, 4), dtype=np.float32)
        rgba[:, :, :3] = pixels[:, :, :3]
    below_count = 0
    for first in range(0, height, 128):
        rgb = rgba[first:first + 128, :, :3]
        if not np.isfinite(rgb).all():
            raise ValueError("The diffuse HDRI contains non-finite RGB values.")
        if cutoff > 1e-12:
            luminance = np.einsum("yxc,c->yx", rgb, (0.2126, 0.7152, 0.0722),
                                  dtype=np.float64, optimize=False)
            below = luminance < cutoff
            below_count += int(np.count_nonzero(below))
            # A single divisor preserves hue. Equality belongs to the unchanged
            # bright branch, including constant HDRIs; never clamp highlights.
            rgb[below] = rgb[below].astype(np.float64) / cutoff
    result = bpy.data.images.new("Power Surfacing Thresholded Diffuse HDRI",
                                 width, height, alpha=True, float_buffer=True)
    result.colorspace_settings.name = "Linear Rec.709"
    result.pixels.foreach_set(rgba.ravel())
    result.update()
    # pack_all skips generated buffers. Explicitly pack lossless float EXR so
    # the edited pixels survive reopening the saved .blend (instead of black).
    result.file_format = "OPEN_EXR"
    result.pack()
    return result, below_count


def write_normalized_diffuse_hdri(image, output_path, normalization):
    # Export the prepared diffuse texture (multiplier=1 in production). Do not
    # bake the view transform, exposure, HDRI strength, rotation or tilt into it.
    # Write Radiance RGBE directly, following IwHDRIWriter's literal-RLE encoder.
    # Blender's image-save color handling can otherwise change the saved values.
    import numpy as np
    if not math.isfinite(normalization) or normalization < 0:
        raise ValueError("The diffuse HDRI export multiplier must be finite and nonnegative.")
    width, height = image.size
    channels = image.channels
    pixels = np.empty(width * height * channels, dtype=np.float32)
    image.pixels.foreach_get(pixels)
    source_rgb = pixels.reshape(height, width, channels)[:, :, :3]
    if not np.isfinite(source_rgb).all():
        raise ValueError("The diffuse HDRI export contains non-finite RGB values.")
    # Repeated jobs never overwrite the original or any existing diagnostic.
    output_path = os.path.abspath(output_path)
    stem, extension = os.path.splitext(output_path)
    candidate = output_path
    suffix = 0
    while True:
        try:
            stream = open(candidate, "xb")
            break
        except FileExistsError:
            suffix += 1
            candidate = f"{stem}_{suffix}{extension}"
    with stream:
        stream.write(("#?RADIANCE\n"
                      f"# Power Surfacing linear diffuse RGB multiplier: {normalization:.17g}\n"
                      "FORMAT=32-bit_rle_rgbe\n\n"
                      f"-Y {height} +X {width}\n").encode("ascii"))
        # Blender pixels are bottom-up; Radiance -Y scanlines are top-down.
        for row in source_rgb[::-1]:
            rgb = np.maximum(row.astype(np.float64) * normalization, 0.0)
            maximum = rgb.max(axis=1)
            _, exponent = np.frexp(maximum)
            exponent = np.minimum(exponent, 127)
            scale = np.ldexp(np.ones(width), 8 - exponent)
            rgbe = np.zeros((width, 4), dtype=np.uint8)
            active = maximum >= 1e-32
            rgbe[:, :3] = np.clip(rgb * scale[:, None], 0, 255).astype(np.uint8)
            rgbe[:, 3] = np.where(active, exponent + 128, 0).astype(np.uint8)
            rgbe[~active] = 0
            if 8 <= width <= 0x7fff:
                stream.write(bytes((2, 2, width >> 8, width & 255)))
                for channel in range(4):
                    for start in range(0, width, 128):
                        literal = rgbe[start:start + 128, channel].tobytes()
                        stream.write(bytes((len(literal),)))
                        stream.write(literal)
            else:
                stream.write(rgbe.tobytes())
    return candidate


def configure_world(job):
    engine_id = job.get("RenderEngineId", "CYCLES")
    # Preserve Blender's existing quarter-turn and add another +90 Z only for
    # LuxCore. BlendLuxCore exports MirrorX * inverse(rotation), so increasing
    # this angle also rotates its infinite light by positive world Z.
    # Keep the user's rotation additive; camera, geometry and tilt are unchanged.
    luxcore_rotation_offset = 90.0 if engine_id == "LUXCORE" else 0.0
    hdri_rotation = math.radians(job["HdriRotationDegrees"] + 90.0 + luxcore_rotation_offset)
    world = bpy.data.worlds.new("Power Surfacing HDRI")
    bpy.context.scene.world = world
    world.use_nodes = True
    nodes = world.node_tree.nodes
    nodes.clear()
    texture_coordinates = nodes.new("ShaderNodeTexCoord")
    mapping = nodes.new("ShaderNodeMapping")
    environment = nodes.new("ShaderNodeTexEnvironment")
    background = nodes.new("ShaderNodeBackground")
    output = nodes.new("ShaderNodeOutputWorld")
    environment.image = bpy.data.images.load(job["HdriFilePath"], check_existing=False)
    environment.projection = "EQUIRECTANGULAR"
    mapping.vector_type = "POINT"
    mapping.inputs["Rotation"].default_value[0] = math.radians(job["HdriTiltDegrees"])
    mapping.inputs["Rotation"].default_value[2] = hdri_rotation
    background.inputs["Strength"].default_value = max(0.0, job["HdriStrength"])
    links = world.node_tree.links
    links.new(texture_coordinates.outputs["Generated"], mapping.inputs["Vector"])
    links.new(mapping.outputs["Vector"], environment.inputs["Vector"])
    links.new(environment.outputs["Color"], background.inputs["Color"])
    if engine_id in {"CYCLES", "LUXCORE"} or engine_id.startswith("BLENDER_EEVEE"):
        statistics = hdri_luminance_statistics(environment.image, job.get("HdriDiffusePercentile", 99.0))
        mean = statistics["mean"]
        percentile = statistics["percentile"]
        cutoff = statistics["percentile_luminance"]
        normalization = 1.0 / cutoff if cutoff > 1e-12 else 1.0
        if cutoff <= 1e-12:
            print(f"{engine_id} HDRI: P{percentile:g} is zero or near zero; diffuse normalization skipped.", flush=True)
        background.label = "Original HDRI: reflections, transmission and background"
        diffuse_environment = nodes.new("ShaderNodeTexEnvironment")
        diffuse_environment.name = "Power Surfacing Diffuse Environment"
        diffuse_environment.image, below_count = create_thresholded_diffuse_hdri(environment.image, cutoff)
        diffuse_environment.projection = environment.projection
        diffuse_environment.interpolation = environment.interpolation
        links.new(mapping.outputs["Vector"], diffuse_environment.inputs["Vector"])
        diffuse = nodes.new("ShaderNodeBackground")
        diffuse.name = "Power Surfacing Normalized Diffuse HDRI"
        diffuse.label = f"Divide below P{percentile:g}; retain brighter lights"
        diffuse.inputs["Strength"].default_value = background.inputs["Strength"].default_value
        links.new(diffuse_environment.outputs["Color"], diffuse.inputs["Color"])
        path = nodes.new("ShaderNodeLightPath")
        split = nodes.new("ShaderNodeMixShader")
        split.name = "Power Surfacing HDRI Ray Split"
        links.new(path.outputs["Is Diffuse Ray"], split.inputs[0])
        links.new(background.outputs["Background"], split.inputs[1])
        links.new(diffuse.outputs["Background"], split.inputs[2])
        links.new(split.outputs[0], output.inputs["Surface"])
        # Cycles evaluates directly sampled environment emission once for all
        # BSDF lobes, without diffuse/glossy ray flags. MIS would then mix the
        # original and normalized light incorrectly. Evaluate this split only
        # on actual BSDF paths so even rough reflections retain their HDRI.
        # This can require more samples for HDRIs with small, intense lights.
        if engine_id == "CYCLES" and below_count > 0 and abs(normalization - 1.0) > 1e-7:
            world.cycles.sampling_method = "NONE"
        world["vpga_hdri_mean_luminance"] = mean
        world["vpga_hdri_min_luminance"] = statistics["minimum"]
        world["vpga_hdri_max_luminance"] = statistics["maximum"]
        world["vpga_hdri_midpoint_luminance"] = statistics["midpoint"]
        world["vpga_hdri_diffuse_percentile"] = percentile
        world["vpga_hdri_percentile_luminance"] = cutoff
        world["vpga_hdri_diffuse_normalization_method"] = "below_percentile"
        world["vpga_hdri_diffuse_preserve_highlights"] = True
        world["vpga_hdri_diffuse_normalized_pixel_count"] = below_count
        world["vpga_hdri_diffuse_normalization_passes"] = 1
        world["vpga_hdri_diffuse_normalization"] = normalization
        if job.get("SourceHdriFilePath"):
            world["vpga_hdri_source_path"] = job["SourceHdriFilePath"]
        if job.get("NormalizedDiffuseHdriFilePath"):
            dump_path = write_normalized_diffuse_hdri(
                diffuse_environment.image, job["NormalizedDiffuseHdriFilePath"], 1.0)
            world["vpga_hdri_diffuse_output_path"] = dump_path
            print(f"Normalized diffuse HDRI written to: {dump_path} "
                  f"(RGB below P{percentile:g} divided by {cutoff:.6g}; brighter pixels unchanged)", flush=True)
        routing = ("BSDF paths" if engine_id == "CYCLES" else
                   "diffuse pass replacement" if engine_id == "LUXCORE" else "EEVEE world ray split")
        print(f"{engine_id} HDRI: mean luminance={mean:.6g}, P{percentile:g}={cutoff:.6g}; "
              f"diffuse normalization=below_percentile, passes=1, below-cutoff gain={normalization:.6g}; "
              f"{below_count} pixels normalized; pixels at/above cutoff unchanged; "
              f"original reflections retained; routing={routing}", flush=True)
    else:
        # Workbench and other unsupported engines retain the original setup.
        links.new(background.outputs["Background"], output.inputs["Surface"])

    if engine_id == "CYCLES":
        # Background-only zoom in camera space. Keep both illumination branches
        # untouched, including reflections and rays transmitted through glass.
        to_camera = nodes.new("ShaderNodeVectorTransform")
        to_camera.vector_type = "VECTOR"
        to_camera.convert_from = "WORLD"
        to_camera.convert_to = "CAMERA"
        zoom = nodes.new("ShaderNodeVectorMath")
        zoom.operation = "MULTIPLY"
        scale = 100.0 / max(10.0, min(500.0, job["HdriBackgroundZoomPercent"]))
        zoom.inputs[1].default_value = (scale, scale, 1.0)
        to_world = nodes.new("ShaderNodeVectorTransform")
        to_world.vector_type = "VECTOR"
        to_world.convert_from = "CAMERA"
        to_world.convert_to = "WORLD"
        camera_mapping = nodes.new("ShaderNodeMapping")
        camera_mapping.vector_type = "POINT"
        camera_mapping.inputs["Rotation"].default_value = mapping.inputs["Rotation"].default_value
        camera_environment = nodes.new("ShaderNodeTexEnvironment")
        camera_environment.image = environment.image
        camera_environment.projection = "EQUIRECTANGULAR"
        camera_background = nodes.new("ShaderNodeBackground")
        camera_background.inputs["Strength"].default_value = background.inputs["Strength"].default_value
        camera_split = nodes.new("ShaderNodeMixShader")
        lighting = output.inputs["Surface"].links[0].from_socket
        links.new(texture_coordinates.outputs["Generated"], to_camera.inputs["Vector"])
        links.new(to_camera.outputs["Vector"], zoom.inputs[0])
        links.new(zoom.outputs["Vector"], to_world.inputs["Vector"])
        links.new(to_world.outputs["Vector"], camera_mapping.inputs["Vector"])
        links.new(camera_mapping.outputs["Vector"], camera_environment.inputs["Vector"])
        links.new(camera_environment.outputs["Color"], camera_background.inputs["Color"])
        links.new(path.outputs["Is Camera Ray"], camera_split.inputs[0])
        links.new(lighting, camera_split.inputs[1])
        links.new(camera_background.outputs["Background"], camera_split.inputs[2])
        links.new(camera_split.outputs[0], output.inputs["Surface"])

    if job.get("RenderEngineId") == "LUXCORE":
        if not hasattr(world, "luxcore"):
            raise RuntimeError(
                "LuxCore is selected but its world settings are not registered.")
        # BlendLuxCore does not use Blender's world nodes unless explicitly told
        # to. Its node converter also rejects the Mapping node used above, so use
        # the native infinite environment light for LuxCore renders.
        luxcore_world = world.luxcore
        luxcore_world.use_cycles_settings = False
        luxcore_world.light = "infinite"
        luxcore_world.image = environment.image
        luxcore_world.gain = max(0.0, job["HdriStrength"])
        luxcore_world.exposure = 0.0
        luxcore_world.color_mode = "rgb"
        luxcore_world.rgb_gain = (1.0, 1.0, 1.0)
        luxcore_world.gamma = 1.0
        # The native BlendLuxCore HDRI control exposes Z rotation but not tilt.
        luxcore_world.rotation = hdri_rotation
        world["vpga_luxcore_final_output_path"] = job.get("ImageFilePath", "")


def luxcore_diffuse_pass_sum(tree, render_layers):
    direct = render_layers.outputs.get("DIRECT_DIFFUSE")
    indirect = render_layers.outputs.get("INDIRECT_DIFFUSE")
    if direct is None or indirect is None:
        raise RuntimeError("LuxCore did not provide the required diffuse lighting passes.")
    total = tree.nodes.new("ShaderNodeVectorMath")
    total.operation = "ADD"
    tree.links.new(direct, total.inputs[0])
    tree.links.new(indirect, total.inputs[1])
    return total.outputs["Vector"]


def render_with_gpu_fallback(scene, engine_id, render_uses_gpu, render_backend):
    global current_render_stage
    world = scene.world
    use_diffuse_pass = (engine_id == "LUXCORE" and world is not None and
                       world.get("vpga_hdri_diffuse_normalization_method") == "below_percentile" and
                       world.get("vpga_hdri_diffuse_normalized_pixel_count", 0) > 0 and
                       abs(world.get("vpga_hdri_diffuse_normalization", 1.0) - 1.0) > 1e-7 and
                       world.luxcore.gain > 0)
    if not use_diffuse_pass:
        return render_raw_with_gpu_fallback(scene, engine_id, render_uses_gpu, render_backend)
    # LuxCore's indirect-visibility flags do not filter direct-light sampling.
    # Two native environment lights would double their direct illumination and
    # camera background. Replace only diffuse AOVs from a second lighting render.
    # Glossy/specular/transmission and emission stay from the original render.
    if not hasattr(scene, "compositing_node_group"):
        raise RuntimeError("LuxCore diffuse HDRI separation requires Blender 5 or newer.")
    image_settings = scene.render.image_settings
    original = (scene.compositing_node_group, scene.render.use_compositing,
                scene.render.filepath, image_settings.file_format,
                image_settings.color_mode, image_settings.color_depth,
                world.luxcore.image)
    aov_settings = [(layer, layer.luxcore.aovs.direct_diffuse, layer.luxcore.aovs.indirect_diffuse)
                    for layer in scene.view_layers]
    groups = []
    filtered_image = None
    filtered_component_image = None
    filtered_component_path = None
    completed = False
    outer_stage = dict(current_render_stage)
    keep_composite = (bool(world.get("vpga_luxcore_final_output_path")) and
                      os.path.abspath(original[2]) == os.path.abspath(world["vpga_luxcore_final_output_path"]))

    def new_group(name):
        tree = bpy.data.node_groups.new(name, "CompositorNodeTree")
        tree.interface.new_socket(name="Image", in_out="OUTPUT", socket_type="NodeSocketColor")
        groups.append(tree)
        return tree

    try:
        for layer, _, _ in aov_settings:
            layer.luxcore.aovs.direct_diffuse = True
            layer.luxcore.aovs.indirect_diffuse = True
            layer.update_render_passes()
        filtered_tree = new_group("Power Surfacing LuxCore Diffuse Reference")
        layers = filtered_tree.nodes.new("CompositorNodeRLayers")
        output = filtered_tree.nodes.new("NodeGroupOutput")
        filtered_tree.links.new(luxcore_diffuse_pass_sum(filtered_tree, layers), output.inputs["Image"])
        scene.compositing_node_group = filtered_tree
        scene.render.use_compositing = True
        world.luxcore.image = world.node_tree.nodes["Power Surfacing Diffuse Environment"].image
        image_settings.file_format = "OPEN_EXR"
        image_settings.color_mode = "RGB"
        image_settings.color_depth = "32"
        stem = os.path.splitext(original[2])[0]
        # The job directory is unique. Suffixing also separates ground references
        # and progressive object-reflection stages from one another.
        scene.render.filepath = stem + "_LuxCoreDiffuse.exr"
        if original[0] is not None and original[0].nodes.get("Post Cache Diffuse") is not None:
            filtered_component_path = add_linear_render_output(scene, filtered_tree,
                lighting_component_socket(scene, filtered_tree, layers, "Diffuse"),
                stem + "_LuxCoreDiffuseReflect.exr", "Filtered Diffuse Component")
        print("LuxCore: rendering cutoff-filtered diffuse lighting pass...", flush=True)
        midpoint = (outer_stage["Start"] + outer_stage["End"]) / 2
        set_render_stage(outer_stage["Name"] + " / diffuse lighting", outer_stage["Start"], midpoint)
        render_uses_gpu, render_backend = render_raw_with_gpu_fallback(
            scene, engine_id, render_uses_gpu, render_backend)
        filtered_image = bpy.data.images.load(scene.render.filepath, check_existing=False)
        if filtered_component_path:
            filtered_component_image = bpy.data.images.load(filtered_component_path, check_existing=False)
        world.luxcore.image = original[6]
        (scene.render.filepath, image_settings.file_format,
         image_settings.color_mode, image_settings.color_depth) = original[2:6]
        if original[0] is not None and original[1]:
            combined_tree = original[0].copy()
            groups.append(combined_tree)
        else:
            combined_tree = new_group("Power Surfacing LuxCore Diffuse Composite")
            layers = combined_tree.nodes.new("CompositorNodeRLayers")
            output = combined_tree.nodes.new("NodeGroupOutput")
            combined_tree.links.new(layers.outputs["Image"], output.inputs["Image"])
        for layers in [node for node in combined_tree.nodes if node.type == "R_LAYERS"]:
            destinations = [link.to_socket for link in list(combined_tree.links)
                            if link.from_socket == layers.outputs["Image"]]
            original_diffuse = luxcore_diffuse_pass_sum(combined_tree, layers)
            remaining = combined_tree.nodes.new("ShaderNodeVectorMath")
            remaining.operation = "SUBTRACT"
            combined_tree.links.new(layers.outputs["Image"], remaining.inputs[0])
            combined_tree.links.new(original_diffuse, remaining.inputs[1])
            filtered = combined_tree.nodes.new("CompositorNodeImage")
            filtered.image = filtered_image
            combined = combined_tree.nodes.new("ShaderNodeVectorMath")
            combined.operation = "ADD"
            combined_tree.links.new(remaining.outputs["Vector"], combined.inputs[0])
            combined_tree.links.new(filtered.outputs["Image"], combined.inputs[1])
            alpha = combined_tree.nodes.new("CompositorNodeSetAlpha")
            alpha.inputs["Type"].default_value = "Replace Alpha"
            combined_tree.links.new(combined.outputs["Vector"], alpha.inputs["Image"])
            combined_tree.links.new(layers.outputs["Alpha"], alpha.inputs["Alpha"])
            for destination in destinations:
                combined_tree.links.new(alpha.outputs["Image"], destination)
        if filtered_component_image is not None:
            component = combined_tree.nodes.new("CompositorNodeImage")
            component.image = filtered_component_image
            component_alpha = combined_tree.nodes.new("CompositorNodeSetAlpha")
            component_alpha.inputs["Type"].default_value = "Replace Alpha"
            combined_tree.links.new(component.outputs["Image"], component_alpha.inputs["Image"])
            # The reference is sampled separately. Share the beauty's coverage
            # metadata without multiplying its diffuse radiance a second time.
            combined_tree.links.new(layers.outputs["Alpha"], component_alpha.inputs["Alpha"])
            combined_tree.links.new(component_alpha.outputs["Image"], combined_tree.nodes["Post Cache Diffuse"].inputs[0])
        scene.compositing_node_group = combined_tree
        print("LuxCore: rendering original reflections/background with filtered diffuse lighting...", flush=True)
        set_render_stage(outer_stage["Name"] + " / beauty", midpoint, outer_stage["End"])
        result = render_raw_with_gpu_fallback(scene, engine_id, render_uses_gpu, render_backend)
        completed = True
        return result
    finally:
        current_render_stage = outer_stage
        (scene.compositing_node_group, scene.render.use_compositing,
         scene.render.filepath, image_settings.file_format,
         image_settings.color_mode, image_settings.color_depth, world.luxcore.image) = original
        if completed and keep_composite:
            # Preserve the final replacement graph/reference in the saved blend.
            # Ground/coverage/reference renders always restore their prior graph.
            scene.compositing_node_group = combined_tree
            scene.render.use_compositing = True
            filtered_image.pack()
            if filtered_component_image is not None:
                filtered_component_image.pack()
        for tree in groups:
            if not (completed and keep_composite and tree == combined_tree):
                bpy.data.node_groups.remove(tree)
        if filtered_image is not None and not (completed and keep_composite):
            bpy.data.images.remove(filtered_image)
        if filtered_component_image is not None and not (completed and keep_composite):
            bpy.data.images.remove(filtered_component_image)
        for layer, direct, indirect in aov_settings:
            layer.luxcore.aovs.direct_diffuse = direct or (completed and keep_composite)
            layer.luxcore.aovs.indirect_diffuse = indirect or (completed and keep_composite)
            layer.update_render_passes()


def configure_luxcore_materials():
    for material in bpy.data.materials:
        if material.node_tree and hasattr(material, "luxcore"):
            # glTF imports standard Blender material nodes. Without this switch,
            # BlendLuxCore looks for a separate LuxCore tree and falls back to clay.
            material.luxcore.use_cycles_nodes = True


def configure_camera(job, minimum, maximum):
    camera_data = bpy.data.cameras.new("Power Surfacing Camera")
    camera = bpy.data.objects.new("Power Surfacing Camera", camera_data)
    bpy.context.scene.collection.objects.link(camera)
    values = job["CameraMatrix"]
    camera.matrix_world = Matrix((
        values[0:4], values[4:8], values[8:12], values[12:16]))
    if job["CameraIsPerspective"]:
        camera_data.type = "PERSP"
        camera_data.sensor_fit = "HORIZONTAL"
        camera_data.angle = math.radians(job["CameraHorizontalFieldOfViewDegrees"])
    else:
        camera_data.type = "ORTHO"
        # With HORIZONTAL sensor fit, Blender's ortho_scale is the visible view width.
        camera_data.ortho_scale = max(0.000001, job["CameraOrthographicWidth"])
    scene_size = max((maximum - minimum).length, 0.001)
    camera_data.clip_start = max(scene_size * 0.000001, 0.000001)
    camera_data.clip_end = max(scene_size * 1000.0, 1000.0)
    bpy.context.scene.camera = camera


def add_ground_plane(job, minimum, maximum):
    if not job["GroundPlaneEnabled"]:
        return None
    size = max((maximum - minimum).length, 0.001)
    half_extent = max(size * 50.0, 50.0)
    normal = Vector(job.get("GroundNormal", (0, 0, 1))).normalized()
    # Selected application up is already renderer +Z, just like the model and camera.
    lower, upper = sorted((normal.dot(minimum), normal.dot(maximum)))
    ground_z = (0.0 if job.get("GroundWorldXY", False) else lower)
    ground_z -= (upper-lower) * float(job.get("GroundOffsetPercent", 0)) / 100.0
    if job.get("HdriGroundProjection"):
        ground_z = job["HdriGroundProjection"][2]
    center = (minimum + maximum) * 0.5
    center += normal * (ground_z - normal.dot(center))
    if normal.dot(bpy.context.scene.camera.matrix_world.translation) <= ground_z:
        job["GroundPlaneEnabled"] = False  # Match the viewport's top-facing catcher.
        return None
    bpy.ops.mesh.primitive_plane_add(
        size=half_extent * 2.0,
        location=center)
    plane = bpy.context.object
    plane.rotation_euler = Vector((0,0,1)).rotation_difference(normal).to_euler()
    plane["viewport_ground_normal"] = tuple(normal)
    plane.name = "Power Surfacing Ground Plane"
    material = bpy.data.materials.new("Power Surfacing Ground Material")
    material.use_nodes = True
    shader = material.node_tree.nodes.get("Principled BSDF")
    # A neutral, diffuse-only measurement surface for shadows. Reflections are
    # rendered separately; reflectivity must never brighten this shadow pass.
    shader.inputs["Base Color"].default_value = (1, 1, 1, 1)
    shader.inputs["Metallic"].default_value = 0.0
    shader.inputs["Roughness"].default_value = 1.0
    specular = shader.inputs.get("Specular IOR Level") or shader.inputs.get("Specular")
    if specular is not None:
        specular.default_value = 0.0
    plane.data.materials.append(material)
    return material


def add_display_linear_foreground(scene, node_tree, source):
    # Bake the selected view/look into the foreground, then decode only sRGB's
    # transfer function for linear-light compositing with the user's backplate.
    # Alpha must be unassociated while applying a nonlinear view transform.
    nodes = node_tree.nodes
    straight = nodes.new("CompositorNodePremulKey")
    if "Type" in straight.inputs:
        straight.inputs["Type"].default_value = "To Straight"
    else:
        straight.mapping = "PREMUL_TO_STRAIGHT"
    node_tree.links.new(source, straight.inputs[0])
    exposure = nodes.new("CompositorNodeExposure")
    exposure.label = "Foreground exposure (background unaffected)"
    exposure.inputs["Exposure"].default_value = scene.view_settings.exposure
    node_tree.links.new(straight.outputs[0], exposure.inputs["Image"])
    try:
        display = nodes.new("CompositorNodeConvertToDisplay")
    except RuntimeError as error:
        raise RuntimeError(
            "Color-accurate backgrounds with invisible ground require Blender 5.0 or newer.") from error
    display.name = "Power Surfacing Foreground View Transform"
    display.label = "Foreground only: " + scene.view_settings.view_transform
    display.display_settings.display_device = "sRGB"
    display.view_settings.view_transform = scene.view_settings.view_transform
    display.view_settings.look = scene.view_settings.look
    # Convert to Display applies view/look, not the scene exposure controls.
    node_tree.links.new(exposure.outputs["Image"], display.inputs["Image"])
    linear = nodes.new("CompositorNodeConvertColorSpace")
    linear.from_color_space = "sRGB"
    linear.to_color_space = "Linear Rec.709"
    node_tree.links.new(display.outputs["Image"], linear.inputs["Image"])
    premultiplied = nodes.new("CompositorNodePremulKey")
    if "Type" in premultiplied.inputs:
        premultiplied.inputs["Type"].default_value = "To Premultiplied"
    else:
        premultiplied.mapping = "STRAIGHT_TO_PREMUL"
    node_tree.links.new(linear.outputs["Image"], premultiplied.inputs[0])
    return premultiplied.outputs[0]


def alpha_over_linear(tree, background, foreground, factor=1.0):
    over = tree.nodes.new("CompositorNodeAlphaOver")
    (over.inputs.get("Factor") or over.inputs.get("Fac") or over.inputs[0]).default_value = factor
    tree.links.new(background, over.inputs.get("Background") or over.inputs[1])
    tree.links.new(foreground, over.inputs.get("Foreground") or over.inputs[2])
    return over.outputs["Image"]


def set_linear_render_output_path(scene, path, name="Power Surfacing Scene Linear Output"):
    tree = scene.compositing_node_group if hasattr(scene, "compositing_node_group") else scene.node_tree
    output = tree.nodes.get(name) if tree else None
    if output is None:
        raise RuntimeError("The scene-linear render output is not configured.")
    path = os.path.abspath(path)
    requested_stem, extension = os.path.splitext(path)
    modern_output = hasattr(output, "file_output_items")
    suffix = 0
    while True:
        stem = requested_stem if suffix == 0 else f"{requested_stem}_{suffix}"
        path = stem + extension if modern_output else stem + f"_{scene.frame_current:04d}.exr"
        if not os.path.exists(path):
            break
        suffix += 1
    if modern_output:
        output.directory = os.path.dirname(path)
        output.file_name = os.path.basename(stem)
    else:
        # Older File Output nodes always append the current frame number.
        output.base_path = os.path.dirname(path)
        output.file_slots[0].path = os.path.basename(stem) + "_"
    return path


def add_linear_render_output(scene, tree, source, path, name="Power Surfacing Scene Linear Output"):
    output = tree.nodes.new("CompositorNodeOutputFile")
    output.name = name
    output.label = "32-bit scene-linear HDR (before exposure and tone mapping)"
    if hasattr(output, "file_output_items"):
        output.format.media_type = "IMAGE"
        output.file_output_items.new("RGBA", "")
    output.format.file_format = "OPEN_EXR"
    output.format.color_mode = "RGBA"
    output.format.color_depth = "32"
    output.format.exr_codec = "ZIP"
    output.format.color_management = "OVERRIDE"
    output.format.linear_colorspace_settings.name = "Linear Rec.709"
    if hasattr(output, "save_as_render"):
        output.save_as_render = False
    else:
        output.file_slots[0].save_as_render = False
    tree.links.new(source, output.inputs[0])
    return set_linear_render_output_path(scene, path, name)


CONTACT_OCCLUSION_PASSES = ("Ambient Occlusion", "AO")


def configure_contact_occlusion(scene, job, minimum, maximum):
    strength = max(0.0, min(3.0, float(job.get("ContactOcclusionStrength", 1.0))))
    # Keep measuring at zero strength so it can be raised after rendering.
    if scene.render.engine == "LUXCORE" and job.get("ContactOcclusionEnabled", True):
        return measure_luxcore_contact_occlusion(scene, job, minimum, maximum)
    enabled = (scene.render.engine == "CYCLES"
               and bool(job.get("ContactOcclusionEnabled", True)))
    if not enabled:
        for view_layer in scene.view_layers:
            view_layer.use_pass_ambient_occlusion = False
            view_layer.update_render_passes()
        return None

    distance_percent = max(
        0.1, min(25.0, float(job.get("ContactOcclusionDistancePercent", 2.0))))
    scene_size = max((maximum - minimum).length, 0.001)
    distance = max(scene_size * distance_percent / 100.0, 0.000001)
    if scene.world is None:
        scene.world = bpy.data.worlds.new("Power Surfacing AO Measurement World")
    # The native AO pass uses transparent shadow traversal. The shader AO node
    # treats an occluder as opaque even when its surface is fading out.
    scene.world.light_settings.distance = distance
    for view_layer in scene.view_layers:
        view_layer.use_pass_ambient_occlusion = True
        view_layer.update_render_passes()

    print(f"Cycles contact occlusion: strength={strength:.3g}, "
          f"distance={distance:.6g} ({distance_percent:g}% of model size), "
          "native pass; transparency-aware shadows", flush=True)
    return {"Strength": strength, "Distance": distance}


def contact_data_material(source):
    material = source.copy() if source else bpy.data.materials.new("AO Default")
    material.use_nodes = True
    tree = material.node_tree
    # Exported glTF materials store material and object opacity in Principled
    # Alpha. Keep its texture links as well as the scalar keyframe value.
    principled = next((n for n in tree.nodes if n.type == "BSDF_PRINCIPLED"), None)
    alpha = principled.inputs.get("Alpha") if principled else None
    diffuse = tree.nodes.new("ShaderNodeBsdfDiffuse")
    diffuse.inputs["Color"].default_value = (1, 1, 1, 1)
    geometry = tree.nodes.new("ShaderNodeNewGeometry")
    tree.links.new(geometry.outputs["True Normal"], diffuse.inputs["Normal"])
    transparent = tree.nodes.new("ShaderNodeBsdfTransparent")
    mix = tree.nodes.new("ShaderNodeMixShader")
    mix.inputs[0].default_value = alpha.default_value if alpha else 1
    if alpha and alpha.is_linked:
        tree.links.new(alpha.links[0].from_socket, mix.inputs[0])
    tree.links.new(transparent.outputs[0], mix.inputs[1])
    tree.links.new(diffuse.outputs[0], mix.inputs[2])
    outputs = [n for n in tree.nodes if n.type == "OUTPUT_MATERIAL"]
    for output in outputs or [tree.nodes.new("ShaderNodeOutputMaterial")]:
        tree.links.new(mix.outputs[0], output.inputs["Surface"])
        for link in list(output.inputs["Volume"].links):
            tree.links.remove(link)
    return material


def measure_luxcore_contact_occlusion(scene, job, minimum, maximum):
    # BlendLuxCore has no AO AOV. Measure it with Cycles in an isolated scene;
    # the beauty, lighting, shadows and reflections still come from LuxCore.
    # Share mesh buffers, but never change the source material slots or camera.
    import tempfile
    window = bpy.context.window
    if window is None:
        raise RuntimeError("The Blender worker has no scene context for the AO pass.")
    bpy.context.view_layer.update()
    original_scene = window.scene
    original_layer = window.view_layer
    ao_scene = bpy.data.scenes.new("Power Surfacing LuxCore AO Measurement")
    objects, meshes, materials, cameras, images = [], [], {}, [], []
    completed = False

    def ao_material(source):
        if source in materials:
            return materials[source]
        material = contact_data_material(source)
        materials[source] = material
        return material

    try:
        ao_scene.render.engine = "CYCLES"
        ao_scene.render.resolution_x = scene.render.resolution_x
        ao_scene.render.resolution_y = scene.render.resolution_y
        ao_scene.render.resolution_percentage = scene.render.resolution_percentage
        ao_scene.render.pixel_aspect_x = scene.render.pixel_aspect_x
        ao_scene.render.pixel_aspect_y = scene.render.pixel_aspect_y
        ao_scene.render.film_transparent = True
        ao_scene.render.use_compositing = False
        ao_scene.render.use_sequencer = False
        ao_scene.render.image_settings.file_format = "OPEN_EXR"
        ao_scene.render.image_settings.color_mode = "RGBA"
        ao_scene.render.image_settings.color_depth = "32"
        ao_scene.cycles.use_denoising = False
        ao_scene.cycles.use_adaptive_sampling = False
        ao_scene.cycles.max_bounces = 1
        ao_scene.cycles.transparent_max_bounces = 16
        ground = None
        for source in scene.objects:
            if source.type != "MESH" and source != scene.camera:
                continue
            obj = source.copy()
            objects.append(obj)
            obj.parent = None
            obj.matrix_world = source.matrix_world.copy()
            ao_scene.collection.objects.link(obj)
            if source == scene.camera:
                obj.data = source.data.copy()
                cameras.append(obj.data)
                ao_scene.camera = obj
                continue
            obj.is_shadow_catcher = False
            if source.name == "Power Surfacing Ground Plane":
                ground = obj
            if not obj.material_slots:
                # Adding a slot changes the mesh itself, so only this case
                # needs a private mesh (normal imported meshes remain shared).
                obj.data = source.data.copy()
                meshes.append(obj.data)
                obj.data.materials.append(ao_material(None))
            else:
                for slot, source_slot in zip(obj.material_slots, source.material_slots):
                    slot.link = "OBJECT"
                    slot.material = ao_material(source_slot.material)
        if ao_scene.camera is None:
            raise RuntimeError("The LuxCore AO measurement requires a render camera.")
        window.scene = ao_scene
        bpy.context.view_layer.update()
        settings = configure_contact_occlusion(ao_scene, job, minimum, maximum)
        samples = max(16, min(64, int(job.get("Samples", 64))))
        gpu, status, backend = configure_cycles_gpu(ao_scene, failed_cycles_gpu_backends)
        progress(35, "Measuring LuxCore ambient occlusion with Cycles. " + status)
        passes = {"Combined", *CONTACT_OCCLUSION_PASSES}
        with tempfile.TemporaryDirectory(prefix="PowerSurfacing-LuxCoreAO-") as directory:
            ao_scene.render.filepath = os.path.join(directory, "measurement.exr")

            def capture(name, start, end):
                nonlocal gpu, backend
                set_render_stage(name + " (Cycles measurement)", start, end, sample_target=samples)
                accumulator = CyclesSampleAccumulator(samples, passes)
                bpy.context.view_layer.update()
                gpu, backend = render_cycles_batch(ao_scene, accumulator, samples, gpu, backend)
                image = capture_rendered_contact_occlusion(name, accumulator)
                images.append(image)
                return image

            result = {"Strength": settings["Strength"], "Distance": settings["Distance"],
                      "Image": capture("LuxCore ambient occlusion", 35, 37)}
            if (ground is not None and job.get("GroundPlaneEnabled", False)
                    and (job.get("GroundReflectivity", 0) > 0 or job.get("CachePostProcess", False))):
                ground.hide_render = True
                normal = Vector(ground.get("viewport_ground_normal", (0, 0, 1)))
                ao_scene.camera.matrix_world = reflected_camera_matrix(
                    ao_scene.camera.matrix_world.copy(), normal.dot(ground.location), normal)
                result["Reflection image"] = capture("LuxCore reflection ambient occlusion", 37, 39)
        completed = True
        return result
    finally:
        window.scene = original_scene
        window.view_layer = original_layer
        for obj in objects:
            bpy.data.objects.remove(obj, do_unlink=True)
        bpy.data.scenes.remove(ao_scene)
        for mesh in meshes:
            bpy.data.meshes.remove(mesh)
        for camera in cameras:
            bpy.data.cameras.remove(camera)
        for material in materials.values():
            bpy.data.materials.remove(material)
        if not completed:
            for image in images:
                bpy.data.images.remove(image)
        bpy.context.view_layer.update()


def contact_occlusion_factor(tree, render_layers, settings):
    if not settings:
        return None
    if settings.get("Image") is not None:
        image = tree.nodes.new("CompositorNodeImage")
        image.name = "Power Surfacing Measured Ambient Occlusion"
        image.image = settings["Image"]
        return image.outputs["Image"]
    ao = first_render_pass_output(render_layers, *CONTACT_OCCLUSION_PASSES)
    # All model/reflection captures use transparent film. Combined alpha is
    # the total surface coverage, including objects behind a fading surface.
    mask = render_layers.outputs.get("Alpha")
    if ao is None or mask is None:
        raise RuntimeError(
            "Cycles did not provide the contact-occlusion compositor passes.")

    occlusion = tree.nodes.new("ShaderNodeMath")
    occlusion.name = "Power Surfacing Contact Occlusion"
    occlusion.operation = "SUBTRACT"
    tree.links.new(mask, occlusion.inputs[0])
    tree.links.new(ao, occlusion.inputs[1])

    safe_mask = tree.nodes.new("ShaderNodeMath")
    safe_mask.operation = "MAXIMUM"
    safe_mask.inputs[1].default_value = 0.000001
    tree.links.new(mask, safe_mask.inputs[0])

    straight_occlusion = tree.nodes.new("ShaderNodeMath")
    straight_occlusion.operation = "DIVIDE"
    tree.links.new(occlusion.outputs[0], straight_occlusion.inputs[0])
    tree.links.new(safe_mask.outputs[0], straight_occlusion.inputs[1])

    clamp = tree.nodes.new("ShaderNodeClamp")
    clamp.inputs["Min"].default_value = 0.0
    clamp.inputs["Max"].default_value = 1.0
    tree.links.new(straight_occlusion.outputs[0], clamp.inputs["Value"])

    factor = tree.nodes.new("ShaderNodeMath")
    factor.operation = "SUBTRACT"
    factor.inputs[0].default_value = 1.0
    tree.links.new(clamp.outputs[0], factor.inputs[1])
    # White = open; black = fully occluded. Coverage is already divided out,
    # and empty pixels remain white. This data layer is independent of strength.
    return factor.outputs[0]


def capture_rendered_contact_occlusion(name, accumulator):
    import numpy as np
    layer = next(iter(accumulator.layers.values()), None) if accumulator else None
    if layer is None:
        raise RuntimeError("Cycles did not retain accumulated contact-occlusion render passes.")
    ao_pass = next((layer["passes"][key] for key in CONTACT_OCCLUSION_PASSES
                    if key in layer["passes"]), None)
    combined = layer["passes"].get("Combined")
    if ao_pass is None or combined is None or combined.shape[1] != 4:
        raise RuntimeError(
            "Cycles did not provide the measured contact-occlusion passes.")
    ao = ao_pass[:, :3].mean(axis=1)
    mask = combined[:, 3]
    straight_occlusion = np.divide(
        mask - ao, np.maximum(mask, 0.000001),
        out=np.zeros_like(mask), where=mask > 0.000001)
    factor = 1.0 - np.clip(np.nan_to_num(
        straight_occlusion, nan=0.0, posinf=1.0, neginf=0.0), 0.0, 1.0)
    width, height = layer["size"]
    if factor.size != width * height:
        raise RuntimeError("The contact-occlusion pass has the wrong dimensions.")
    pixels = np.ones((factor.size, 4), dtype=np.float32)
    pixels[:, :3] = factor[:, None]
    image = bpy.data.images.new(name, width, height, alpha=True, float_buffer=True)
    image.colorspace_settings.name = "Linear Rec.709"
    image.alpha_mode = "PREMUL"
    image.pixels.foreach_set(pixels.ravel())
    image.update()
    image.pack()
    return image


def add_ambient_occlusion_factor(tree, beauty, factor, strength, alpha, name):
    strength = max(0.0, min(3.0, float(strength)))
    weighted = tree.nodes.new("ShaderNodeMath")
    weighted.operation = "MULTIPLY"
    weighted.inputs[1].default_value = strength
    tree.links.new(factor, weighted.inputs[0])

    multiplier = tree.nodes.new("ShaderNodeMath")
    multiplier.operation = "ADD"
    multiplier.inputs[0].default_value = 1.0 - strength
    multiplier.use_clamp = True
    tree.links.new(weighted.outputs[0], multiplier.inputs[1])

    darken = tree.nodes.new("ShaderNodeVectorMath")
    darken.name = name
    darken.operation = "SCALE"
    tree.links.new(beauty, darken.inputs[0])
    tree.links.new(multiplier.outputs[0], darken.inputs["Scale"])

    # A ground plate is fully opaque.  It does not need the foreground alpha
    # restored after the scalar AO multiply.
    if alpha is None:
        return darken.outputs["Vector"]

    restore_alpha = tree.nodes.new("CompositorNodeSetAlpha")
    if "Type" in restore_alpha.inputs:
        restore_alpha.inputs["Type"].default_value = "Replace Alpha"
    else:
        restore_alpha.mode = "REPLACE_ALPHA"
    tree.links.new(darken.outputs["Vector"], restore_alpha.inputs["Image"])
    tree.links.new(alpha, restore_alpha.inputs["Alpha"])
    return restore_alpha.outputs["Image"]


def add_contact_occlusion(tree, render_layers, beauty, settings, factor=None):
    if not settings:
        return beauty
    if factor is None:
        factor = contact_occlusion_factor(tree, render_layers, settings)
    return add_ambient_occlusion_factor(
        tree, beauty, factor, settings["Strength"], render_layers.outputs["Alpha"],
        "Power Surfacing Neutral Contact Darkening")


def configure_lighting_passes(scene):
    if scene.render.engine == "LUXCORE":
        names = ("direct_diffuse_reflect", "indirect_diffuse_reflect",
                 "direct_glossy_reflect", "indirect_glossy_reflect", "indirect_specular_reflect")
        for layer in scene.view_layers:
            for name in names:
                setattr(layer.luxcore.aovs, name, True)
            layer.update_render_passes()
        return True
    if scene.render.engine == "CYCLES" or scene.render.engine.startswith("BLENDER_EEVEE"):
        for layer in scene.view_layers:
            for component in ("diffuse", "glossy"):
                for kind in ("direct", "indirect", "color"):
                    setattr(layer, "use_pass_" + component + "_" + kind, True)
            layer.update_render_passes()
        return True
    return False


def configure_editable_render_passes(scene):
    flags = ("use_pass_z", "use_pass_object_index", "use_pass_material_index",
             "use_pass_normal", "use_pass_position", "use_pass_vector",
             "use_pass_diffuse_direct", "use_pass_diffuse_indirect", "use_pass_diffuse_color",
             "use_pass_glossy_direct", "use_pass_glossy_indirect", "use_pass_glossy_color",
             "use_pass_transmission_direct", "use_pass_transmission_indirect", "use_pass_transmission_color",
             "use_pass_volume_direct", "use_pass_volume_indirect", "use_pass_emit",
             "use_pass_environment", "use_pass_ambient_occlusion")
    for layer in scene.view_layers:
        for flag in flags:
            if hasattr(layer, flag):
                setattr(layer, flag, True)
        if scene.render.engine == "CYCLES":
            for flag in ("use_pass_cryptomatte_object", "use_pass_cryptomatte_material"):
                if hasattr(layer, flag):
                    setattr(layer, flag, True)
            if hasattr(layer, "pass_cryptomatte_depth"):
                layer.pass_cryptomatte_depth = 6
        layer.update_render_passes()


def first_render_pass_output(render_layers, *names):
    for name in names:
        value = render_layers.outputs.get(name)
        if value is not None:
            return value
    return None


def colored_render_pass_socket(tree, render_layers, light_names, color_names):
    light = first_render_pass_output(render_layers, *light_names)
    color = first_render_pass_output(render_layers, *color_names)
    if light is None or color is None:
        return None
    multiply = tree.nodes.new("ShaderNodeVectorMath")
    multiply.operation = "MULTIPLY"
    tree.links.new(light, multiply.inputs[0])
    tree.links.new(color, multiply.inputs[1])
    return multiply.outputs["Vector"]


def editable_render_pass_socket(tree, render_layers, key):
    colored = {
        "DiffuseDirect": (("Diffuse Direct", "DiffDir"), ("Diffuse Color", "DiffCol")),
        "DiffuseIndirect": (("Diffuse Indirect", "DiffInd"), ("Diffuse Color", "DiffCol")),
        "GlossyDirect": (("Glossy Direct", "GlossDir"), ("Glossy Color", "GlossCol")),
        "GlossyIndirect": (("Glossy Indirect", "GlossInd"), ("Glossy Color", "GlossCol")),
        "TransmissionDirect": (("Transmission Direct", "TransDir"), ("Transmission Color", "TransCol")),
        "TransmissionIndirect": (("Transmission Indirect", "TransInd"), ("Transmission Color", "TransCol")),
    }
    if key in colored:
        return colored_render_pass_socket(tree, render_layers, *colored[key])
    if key == "Transmission":
        direct = editable_render_pass_socket(tree, render_layers, "TransmissionDirect")
        indirect = editable_render_pass_socket(tree, render_layers, "TransmissionIndirect")
        if direct is None:
            return indirect
        if indirect is None:
            return direct
        add = tree.nodes.new("ShaderNodeVectorMath")
        add.operation = "ADD"
        tree.links.new(direct, add.inputs[0])
        tree.links.new(indirect, add.inputs[1])
        return add.outputs["Vector"]
    aliases = {
        "Alpha": ("Alpha",), "Depth": ("Depth", "Z"),
        "ObjectID": ("IndexOB", "Object Index"),
        "MaterialID": ("IndexMA", "Material Index"), "Normal": ("Normal",),
        "ObjectCryptomatte00": ("CryptoObject00",),
        "ObjectCryptomatte01": ("CryptoObject01",),
        "ObjectCryptomatte02": ("CryptoObject02",),
        "MaterialCryptomatte00": ("CryptoMaterial00",),
        "MaterialCryptomatte01": ("CryptoMaterial01",),
        "MaterialCryptomatte02": ("CryptoMaterial02",),
        "VolumeDirect": ("Volume Direct", "VolumeDir"),
        "VolumeIndirect": ("Volume Indirect", "VolumeInd"),
        "Emission": ("Emission", "Emit"), "Environment": ("Environment", "Env"),
        "AmbientOcclusion": ("AO", "Ambient Occlusion"),
        "Position": ("Position",), "MotionVector": ("Vector", "Speed"),
        "Albedo": ("Denoising Albedo",),
    }
    return first_render_pass_output(render_layers, *aliases.get(key, (key,)))


def lighting_component_socket(scene, tree, render_layers, component):
    # Cycles/EEVEE export color-divided light; LuxCore REFLECT AOVs are colored.
    diffuse = component == "Diffuse"
    if scene.render.engine == "LUXCORE":
        names = (("DIRECT_DIFFUSE_REFLECT", "INDIRECT_DIFFUSE_REFLECT") if diffuse else
                 ("DIRECT_GLOSSY_REFLECT", "INDIRECT_GLOSSY_REFLECT", "INDIRECT_SPECULAR_REFLECT"))
    else:
        prefix = "Diffuse" if diffuse else "Glossy"
        names = (prefix + " Direct", prefix + " Indirect") if scene.render.engine == "CYCLES" else (prefix + " Direct",)
    aliases = {"Diffuse Direct": "DiffDir", "Diffuse Indirect": "DiffInd", "Diffuse Color": "DiffCol",
               "Glossy Direct": "GlossDir", "Glossy Indirect": "GlossInd", "Glossy Color": "GlossCol"}
    def socket(name):
        value = render_layers.outputs.get(name) or render_layers.outputs.get(aliases.get(name, name))
        if value is None:
            raise RuntimeError("Missing native lighting pass: " + name)
        return value
    total = socket(names[0])
    for name in names[1:]:
        add = tree.nodes.new("ShaderNodeVectorMath")
        add.operation = "ADD"
        tree.links.new(total, add.inputs[0])
        tree.links.new(socket(name), add.inputs[1])
        total = add.outputs["Vector"]
    if scene.render.engine != "LUXCORE":
        multiply = tree.nodes.new("ShaderNodeVectorMath")
        multiply.operation = "MULTIPLY"
        tree.links.new(total, multiply.inputs[0])
        tree.links.new(socket(prefix + " Color"), multiply.inputs[1])
        total = multiply.outputs["Vector"]
    alpha = tree.nodes.new("CompositorNodeSetAlpha")
    if "Type" in alpha.inputs:
        alpha.inputs["Type"].default_value = "Replace Alpha"
    else:
        alpha.mode = "REPLACE_ALPHA"
    tree.links.new(total, alpha.inputs["Image"])
    tree.links.new(render_layers.outputs["Alpha"], alpha.inputs["Alpha"])
    return alpha.outputs["Image"]


def configure_oidn_compositor(scene, enabled, ground_catcher=None,
                              preserve_background_color=False, linear_output_path=None, cache_paths=None,
                              contact_occlusion=None, capture_job=None):
    scene.render.use_compositing = (enabled or ground_catcher is not None or
                                    bool(linear_output_path) or bool(cache_paths) or
                                    contact_occlusion is not None)
    if hasattr(scene.render, "compositor_denoise_device"):
        scene.render.compositor_denoise_device = "AUTO"
    if not scene.render.use_compositing:
        return

    if scene.render.engine == "CYCLES":
        for view_layer in scene.view_layers:
            if hasattr(view_layer, "cycles") and hasattr(
                    view_layer.cycles, "denoising_store_passes"):
                view_layer.cycles.denoising_store_passes = True

    # Blender 5.0+ requires an explicitly assigned compositor node group.
    # Earlier versions create scene.node_tree when use_nodes is enabled.
    uses_compositor_node_group = hasattr(scene, "compositing_node_group")
    node_tree = None
    if uses_compositor_node_group:
        node_tree = scene.compositing_node_group
        if node_tree is None:
            node_tree = bpy.data.node_groups.new(
                "Power Surfacing Compositor", "CompositorNodeTree")
            scene.compositing_node_group = node_tree
        has_image_output = any(
            item.item_type == "SOCKET" and item.in_out == "OUTPUT"
            and item.name == "Image"
            for item in node_tree.interface.items_tree)
        if not has_image_output:
            node_tree.interface.new_socket(
                name="Image", in_out="OUTPUT", socket_type="NodeSocketColor")
    else:
        scene.use_nodes = True
        node_tree = getattr(scene, "node_tree", None)
    if node_tree is None:
        raise RuntimeError(
            "Cannot access the compositor node tree. "
            "Denoising compositing is not supported by this Blender version.")
    nodes = node_tree.nodes
    nodes.clear()
    capture_lighting = (cache_paths is not None and "LightingRaw" in cache_paths
                        and configure_lighting_passes(scene))
    capture_editable_passes = (cache_paths is not None and
                               any(name.startswith("Pass_") for name in cache_paths))
    if capture_editable_passes:
        configure_editable_render_passes(scene)
    render_layers = nodes.new("CompositorNodeRLayers")
    if capture_job is not None:
        sys.path.insert(0, os.path.dirname(capture_job["CaptureScript"]))
        import blender_capture
        scene["vpga_capture_files"] = json.dumps(blender_capture.configure(
            scene, node_tree, render_layers, capture_job, add_linear_render_output))
    if contact_occlusion is not None:
        for view_layer in scene.view_layers:
            view_layer.update_render_passes()
    final_output = nodes.new(
        "NodeGroupOutput" if uses_compositor_node_group
        else "CompositorNodeComposite")
    render_layers.location = (-300, 0)
    final_output.location = (260, 0)
    beauty = render_layers.outputs["Image"]
    if capture_lighting:
        add_linear_render_output(scene, node_tree, beauty, cache_paths["LightingRaw"], "Post Cache LightingRaw")
        for component in ("Diffuse", "Specular"):
            add_linear_render_output(scene, node_tree,
                lighting_component_socket(scene, node_tree, render_layers, component),
                cache_paths[component], "Post Cache " + component)
        for source, key in (("Denoising Normal", "LightingNormal"), ("Denoising Albedo", "LightingAlbedo")):
            if enabled and render_layers.outputs.get(source) is not None:
                guide = nodes.new("CompositorNodeSetAlpha")
                if "Type" in guide.inputs:
                    guide.inputs["Type"].default_value = "Replace Alpha"
                else:
                    guide.mode = "REPLACE_ALPHA"
                guide.inputs["Alpha"].default_value = 1
                node_tree.links.new(render_layers.outputs[source], guide.inputs["Image"])
                add_linear_render_output(scene, node_tree, guide.outputs["Image"], cache_paths[key], "Post Cache " + key)
    if capture_editable_passes:
        for cache_key in tuple(name for name in cache_paths if name.startswith("Pass_")):
            source = editable_render_pass_socket(
                node_tree, render_layers, cache_key[len("Pass_"):])
            if source is not None:
                add_linear_render_output(scene, node_tree, source,
                    cache_paths[cache_key], "Post Cache " + cache_key)
    if enabled:
        denoise = nodes.new("CompositorNodeDenoise")
        denoise.location = (0, 0)
        node_tree.links.new(beauty, denoise.inputs["Image"])
        denoising_normal = render_layers.outputs.get("Denoising Normal")
        denoising_albedo = render_layers.outputs.get("Denoising Albedo")
        if denoising_normal is not None:
            node_tree.links.new(denoising_normal, denoise.inputs["Normal"])
        if denoising_albedo is not None:
            node_tree.links.new(denoising_albedo, denoise.inputs["Albedo"])
        beauty = denoise.outputs["Image"]

    # The cached foreground must never contain artistic AO darkening: preserve
    # the clean radiance, and composite a separate full-strength AO factor.
    ao_factor = contact_occlusion_factor(node_tree, render_layers, contact_occlusion)
    if contact_occlusion and contact_occlusion.get("AO only", False):
        white = nodes.new("CompositorNodeSetAlpha")
        # Premultiply white by coverage before replacing alpha.
        node_tree.links.new(render_layers.outputs["Alpha"], white.inputs["Image"])
        if "Type" in white.inputs:
            white.inputs["Type"].default_value = "Replace Alpha"
        else:
            white.mode = "REPLACE_ALPHA"
        node_tree.links.new(render_layers.outputs["Alpha"], white.inputs["Alpha"])
        beauty = white.outputs["Image"]
    if cache_paths:
        add_linear_render_output(scene, node_tree, beauty, cache_paths["Foreground"], "Post Cache Foreground")
        if ao_factor is not None and "AmbientOcclusion" in cache_paths:
            opaque_ao = nodes.new("CompositorNodeSetAlpha")
            if "Type" in opaque_ao.inputs:
                opaque_ao.inputs["Type"].default_value = "Replace Alpha"
            else:
                opaque_ao.mode = "REPLACE_ALPHA"
            node_tree.links.new(ao_factor, opaque_ao.inputs["Image"])
            opaque_ao.inputs["Alpha"].default_value = 1.0
            add_linear_render_output(scene, node_tree, opaque_ao.outputs["Image"],
                                     cache_paths["AmbientOcclusion"], "Post Cache AmbientOcclusion")
    beauty = add_contact_occlusion(
        node_tree, render_layers, beauty, contact_occlusion, ao_factor)
    linear_beauty = None
    if ground_catcher is not None and "Object reflections" in ground_catcher:
        background = nodes.new("CompositorNodeImage")
        background.image = ground_catcher["Background"]
        backdrop = background.outputs["Image"]
        # The AO factor now contains the receiver plane as well as the model.
        # Apply it to the clean ground plate before shadows/reflections are
        # composed, so model-to-floor contact remains visible on an invisible
        # catcher and can still be changed in post-process.
        if ao_factor is not None:
            backdrop = add_ambient_occlusion_factor(
                node_tree, backdrop, ao_factor, contact_occlusion["Strength"], None,
                "Power Surfacing Ground Contact Darkening")
        shadow = None
        if ground_catcher.get("Native shadows", False):
            shadow = render_layers.outputs.get("Shadow Catcher")
            if shadow is None:
                raise RuntimeError("Cycles did not provide its Shadow Catcher pass.")
            if enabled:
                shadow_denoise = nodes.new("CompositorNodeDenoise")
                node_tree.links.new(shadow, shadow_denoise.inputs["Image"])
                shadow = shadow_denoise.outputs["Image"]
        elif "Ground shadows" in ground_catcher:
            shadow_node = nodes.new("CompositorNodeImage")
            shadow_node.name = "Power Surfacing Ground Shadows"
            shadow_node.image = ground_catcher["Ground shadows"]
            shadow = shadow_node.outputs["Image"]
        if shadow is not None:
            if cache_paths:
                add_linear_render_output(scene, node_tree, shadow, cache_paths["Shadows"], "Post Cache Shadows")
            # Shadows may only darken the backplate, never add environment
            # radiance or color bleed. They are independent of reflectivity.
            luminance = nodes.new("CompositorNodeRGBToBW")
            node_tree.links.new(shadow, luminance.inputs["Image"])
            clamp = nodes.new("ShaderNodeClamp")
            node_tree.links.new(luminance.outputs[0], clamp.inputs["Value"])
            clamp.inputs["Min"].default_value = 0.0
            clamp.inputs["Max"].default_value = 1.0
            darken = nodes.new("ShaderNodeVectorMath")
            darken.operation = "SCALE"
            node_tree.links.new(backdrop, darken.inputs[0])
            node_tree.links.new(clamp.outputs[0], darken.inputs["Scale"])
            backdrop = darken.outputs["Vector"]
        reflection = nodes.new("CompositorNodeImage")
        reflection.name = "Power Surfacing Object Reflections"
        reflection.image = ground_catcher["Object reflections"]
        reflected = reflection.outputs["Image"]
        if enabled:
            reflection_denoise = nodes.new("CompositorNodeDenoise")
            node_tree.links.new(reflected, reflection_denoise.inputs["Image"])
            reflected = reflection_denoise.outputs["Image"]
        if cache_paths:
            add_linear_render_output(scene, node_tree, reflected, cache_paths["Reflections"], "Post Cache Reflections")
        reflection_ao_image = ground_catcher.get("Reflection ambient occlusion")
        if reflection_ao_image is not None and contact_occlusion is not None:
            reflection_ao = nodes.new("CompositorNodeImage")
            reflection_ao.name = "Power Surfacing Reflection Ambient Occlusion"
            reflection_ao.image = reflection_ao_image
            if cache_paths and "ReflectionAmbientOcclusion" in cache_paths:
                add_linear_render_output(
                    scene, node_tree, reflection_ao.outputs["Image"],
                    cache_paths["ReflectionAmbientOcclusion"],
                    "Post Cache ReflectionAmbientOcclusion")
            reflected = add_ambient_occlusion_factor(
                node_tree, reflected, reflection_ao.outputs["Image"],
                contact_occlusion["Strength"], reflection.outputs["Alpha"],
                "Power Surfacing Reflection Contact Darkening")
        flip = nodes.new("CompositorNodeFlip")
        if "Flip X" in flip.inputs:
            flip.inputs["Flip X"].default_value = True
        else:
            flip.axis = "X"
        node_tree.links.new(reflected, flip.inputs["Image"])
        reflected = flip.outputs["Image"]
        if ground_catcher.get("Reflection distance"):
            reflected = add_reflection_fade(node_tree, reflected,
                ground_catcher["Reflection distance"], ground_catcher.get("Reflection fade settings", {}))
        radius = ground_catcher["Reflection blur"]
        if radius > 0:
            # Artistic softening of an isolated planar reflection, not a physical
            # rough-floor BSDF. Blur premultiplied color and coverage together.
            blur = nodes.new("CompositorNodeBlur")
            if "Type" in blur.inputs:
                blur.inputs["Type"].default_value = "Gaussian"
                blur.inputs["Size"].default_value = (radius, radius)
            else:
                blur.filter_type = "GAUSS"
                blur.size_x = blur.size_y = radius
            node_tree.links.new(reflected, blur.inputs["Image"])
            reflected = blur.outputs["Image"]
        if preserve_background_color:
            if linear_output_path:
                linear_reflection = alpha_over_linear(node_tree, backdrop,
                                                       reflected, ground_catcher["Reflection strength"])
                linear_beauty = alpha_over_linear(node_tree, linear_reflection, beauty)
            reflected = add_display_linear_foreground(scene, node_tree, reflected)
            beauty = add_display_linear_foreground(scene, node_tree, beauty)
        reflection_over = nodes.new("CompositorNodeAlphaOver")
        factor = reflection_over.inputs.get("Factor") or reflection_over.inputs.get("Fac") or reflection_over.inputs[0]
        factor.default_value = ground_catcher["Reflection strength"]
        node_tree.links.new(backdrop,
                            reflection_over.inputs.get("Background") or reflection_over.inputs[1])
        node_tree.links.new(reflected,
                            reflection_over.inputs.get("Foreground") or reflection_over.inputs[2])
        object_over = nodes.new("CompositorNodeAlphaOver")
        node_tree.links.new(reflection_over.outputs["Image"],
                            object_over.inputs.get("Background") or object_over.inputs[1])
        node_tree.links.new(beauty,
                            object_over.inputs.get("Foreground") or object_over.inputs[2])
        beauty = object_over.outputs["Image"]
    elif ground_catcher is not None and "Mirror coverage" in ground_catcher:
        # A mirror contains reflected radiance, not a shadow/lighting ratio.
        # Dividing its colors by the HDRI reflection washes them out. Remove
        # only the uncovered environment, then composite the actual reflection
        # with the same exposure and view transform as the objects above it.
        images = {}
        for name, image in ground_catcher.items():
            node = nodes.new("CompositorNodeImage")
            node.image = image
            node.label = name
            images[name] = node.outputs["Image"]
        coverage = nodes.new("CompositorNodeRGBToBW")
        node_tree.links.new(images["Mirror coverage"], coverage.inputs["Image"])
        uncovered = nodes.new("ShaderNodeMath")
        uncovered.operation = "SUBTRACT"
        uncovered.inputs[0].default_value = 1.0
        uncovered.use_clamp = True
        node_tree.links.new(coverage.outputs[0], uncovered.inputs[1])
        clean = nodes.new("ShaderNodeVectorMath")
        clean.operation = "SCALE"
        node_tree.links.new(images["Clean ground"], clean.inputs[0])
        node_tree.links.new(uncovered.outputs[0], clean.inputs["Scale"])
        reflected = nodes.new("ShaderNodeVectorMath")
        reflected.operation = "SUBTRACT"
        node_tree.links.new(beauty, reflected.inputs[0])
        node_tree.links.new(clean.outputs["Vector"], reflected.inputs[1])
        nonnegative = nodes.new("ShaderNodeVectorMath")
        nonnegative.operation = "MAXIMUM"
        nonnegative.inputs[1].default_value = (0.0, 0.0, 0.0)
        node_tree.links.new(reflected.outputs["Vector"], nonnegative.inputs[0])
        alpha = nodes.new("CompositorNodeSetAlpha")
        if "Type" in alpha.inputs:
            alpha.inputs["Type"].default_value = "Replace Alpha"
        else:
            alpha.mode = "REPLACE_ALPHA"
        node_tree.links.new(nonnegative.outputs["Vector"], alpha.inputs["Image"])
        node_tree.links.new(coverage.outputs[0], alpha.inputs["Alpha"])
        foreground = alpha.outputs["Image"]
        if preserve_background_color:
            if linear_output_path:
                linear_beauty = alpha_over_linear(node_tree, images["Background"], foreground)
            foreground = add_display_linear_foreground(scene, node_tree, foreground)
        over = nodes.new("CompositorNodeAlphaOver")
        node_tree.links.new(images["Background"], over.inputs.get("Background") or over.inputs[1])
        node_tree.links.new(foreground, over.inputs.get("Foreground") or over.inputs[2])
        beauty = over.outputs["Image"]
    elif ground_catcher is not None and scene.render.engine == "CYCLES":
        # Cycles provides the full colored shadow/reflection ratio in the same
        # sample pass as the foreground, so progressive previews stay consistent.
        background = nodes.new("CompositorNodeImage")
        background.image = ground_catcher["Background"]
        catcher = render_layers.outputs.get("Shadow Catcher")
        if catcher is None:
            raise RuntimeError("Cycles did not provide its Shadow Catcher pass.")
        if enabled:
            catcher_denoise = nodes.new("CompositorNodeDenoise")
            node_tree.links.new(catcher, catcher_denoise.inputs["Image"])
            catcher = catcher_denoise.outputs["Image"]
        multiply = nodes.new("ShaderNodeVectorMath")
        multiply.operation = "MULTIPLY"
        node_tree.links.new(background.outputs["Image"], multiply.inputs[0])
        node_tree.links.new(catcher, multiply.inputs[1])
        ground_plate = multiply.outputs["Vector"]
        if ao_factor is not None:
            ground_plate = add_ambient_occlusion_factor(
                node_tree, ground_plate, ao_factor, contact_occlusion["Strength"], None,
                "Power Surfacing Ground Contact Darkening")
        over = nodes.new("CompositorNodeAlphaOver")
        background_input = over.inputs.get("Background") or over.inputs[1]
        foreground_input = over.inputs.get("Foreground") or over.inputs[2]
        node_tree.links.new(ground_plate, background_input)
        if preserve_background_color:
            if linear_output_path:
                linear_beauty = alpha_over_linear(node_tree, ground_plate, beauty)
            beauty = add_display_linear_foreground(scene, node_tree, beauty)
        node_tree.links.new(beauty, foreground_input)
        beauty = over.outputs["Image"]
    elif ground_catcher is not None:
        # Derive a per-channel lighting ratio from the clean ground and apply it
        # to the backdrop. Subtract the transparent foreground before the division
        # so object colors and antialiased edges are not scaled by the backdrop.
        images = {}
        for name, image in ground_catcher.items():
            image_node = nodes.new("CompositorNodeImage")
            image_node.image = image
            image_node.label = name
            images[name] = image_node
        ground_light = nodes.new("ShaderNodeVectorMath")
        ground_light.operation = "SUBTRACT"
        node_tree.links.new(beauty, ground_light.inputs[0])
        node_tree.links.new(images["Object matte"].outputs["Image"], ground_light.inputs[1])
        nonnegative = nodes.new("ShaderNodeVectorMath")
        nonnegative.operation = "MAXIMUM"
        nonnegative.inputs[1].default_value = (0.0, 0.0, 0.0)
        node_tree.links.new(ground_light.outputs["Vector"], nonnegative.inputs[0])
        reference = nodes.new("ShaderNodeVectorMath")
        reference.operation = "MAXIMUM"
        reference.inputs[1].default_value = (0.000001, 0.000001, 0.000001)
        node_tree.links.new(images["Clean ground"].outputs["Image"], reference.inputs[0])
        ratio = nodes.new("ShaderNodeVectorMath")
        ratio.operation = "DIVIDE"
        node_tree.links.new(nonnegative.outputs["Vector"], ratio.inputs[0])
        node_tree.links.new(reference.outputs["Vector"], ratio.inputs[1])
        correction = nodes.new("ShaderNodeVectorMath")
        correction.operation = "MULTIPLY"
        node_tree.links.new(ratio.outputs["Vector"], correction.inputs[0])
        node_tree.links.new(images["Background"].outputs["Image"], correction.inputs[1])
        composite = nodes.new("ShaderNodeVectorMath")
        composite.operation = "ADD"
        foreground = images["Object matte"].outputs["Image"]
        if preserve_background_color:
            if linear_output_path:
                linear_composite = nodes.new("ShaderNodeVectorMath")
                linear_composite.operation = "ADD"
                node_tree.links.new(foreground, linear_composite.inputs[0])
                node_tree.links.new(correction.outputs["Vector"], linear_composite.inputs[1])
                linear_beauty = linear_composite.outputs["Vector"]
            foreground = add_display_linear_foreground(scene, node_tree, foreground)
        node_tree.links.new(foreground, composite.inputs[0])
        node_tree.links.new(correction.outputs["Vector"], composite.inputs[1])
        beauty = composite.outputs["Vector"]
    if ground_catcher is not None:
        if hasattr(scene.render, "compositor_device"):
            scene.render.compositor_device = "CPU"
        if hasattr(scene.render, "compositor_denoise_device"):
            scene.render.compositor_denoise_device = "CPU"
        if preserve_background_color:
            # The foreground has already been tone mapped. The final view now
            # only encodes display-linear RGB to sRGB, leaving background colors
            # unchanged wherever the shadow/reflection ratio is neutral.
            scene.display_settings.display_device = "sRGB"
            scene.view_settings.view_transform = "Standard"
            scene.view_settings.look = "None"
            scene.view_settings.exposure = 0.0
            scene.view_settings.gamma = 1.0
            scene.view_settings.use_curve_mapping = False
            if hasattr(scene.view_settings, "use_white_balance"):
                scene.view_settings.use_white_balance = False
            scene.render.image_settings.color_management = "FOLLOW_SCENE"
    node_tree.links.new(beauty, final_output.inputs["Image"])
    if linear_output_path:
        # Export the full denoised scene/ground composite on a parallel linear
        # branch. Saving the final Render Result as EXR would retain any view
        # transform already baked into the foreground to preserve white plates.
        return add_linear_render_output(scene, node_tree,
                                        linear_beauty if linear_beauty is not None else beauty,
                                        linear_output_path)


def render_mirror_coverage(scene, ground, render_callback):
    # Trace the model's silhouette through the perfect mirror against black.
    # Emission gives unit coverage independent of lighting and tone mapping.
    # This reference is needed only at the fully reflective endpoint.
    world = scene.world
    mask_world = world.copy()
    scene.world = mask_world
    for node in mask_world.node_tree.nodes:
        if node.type == "BACKGROUND":
            node.inputs["Strength"].default_value = 0.0
    if scene.render.engine == "LUXCORE":
        mask_world.luxcore.gain = 0.0
    lights = [(obj, obj.hide_render) for obj in scene.objects if obj.type == "LIGHT"]
    materials = []
    mask_materials = {}
    compositing = scene.render.use_compositing
    try:
        scene.render.use_compositing = False
        for light, _ in lights:
            light.hide_render = True
        for obj in scene.objects:
            if obj == ground or obj.type != "MESH":
                continue
            for slot in obj.material_slots:
                original = slot.material
                if original not in mask_materials:
                    mask = original.copy() if original else bpy.data.materials.new("Mirror coverage")
                    mask.use_nodes = True
                    tree = mask.node_tree
                    principled = next((n for n in tree.nodes if n.type == "BSDF_PRINCIPLED"), None)
                    alpha_input = principled.inputs.get("Alpha") if principled else None
                    emission = tree.nodes.new("ShaderNodeEmission")
                    emission.inputs["Color"].default_value = (1, 1, 1, 1)
                    transparent = tree.nodes.new("ShaderNodeBsdfTransparent")
                    mix = tree.nodes.new("ShaderNodeMixShader")
                    mix.inputs[0].default_value = alpha_input.default_value if alpha_input else 1.0
                    if alpha_input and alpha_input.is_linked:
                        tree.links.new(alpha_input.links[0].from_socket, mix.inputs[0])
                    tree.links.new(transparent.outputs[0], mix.inputs[1])
                    tree.links.new(emission.outputs[0], mix.inputs[2])
                    for output in [n for n in tree.nodes if n.type == "OUTPUT_MATERIAL"]:
                        tree.links.new(mix.outputs[0], output.inputs["Surface"])
                    if hasattr(mask, "luxcore"):
                        mask.luxcore.use_cycles_nodes = True
                    mask_materials[original] = mask
                # Use object slots so shared mesh data is restored exactly once
                # per object without changing another instance's material.
                materials.append((slot, slot.link, original))
                slot.link = "OBJECT"
                slot.material = mask_materials[original]
        render_callback()
    finally:
        for slot, link, original in materials:
            slot.material = original
            slot.link = link
        for light, hidden in lights:
            light.hide_render = hidden
        scene.render.use_compositing = compositing
        scene.world = world
        bpy.data.worlds.remove(mask_world)
        for mask in mask_materials.values():
            bpy.data.materials.remove(mask)


def reflected_camera_matrix(camera_matrix, ground_z, normal=(0,0,1)):
    normal = Vector(normal).normalized()
    reflection = Matrix.Identity(4)
    for row in range(3):
        for col in range(3):
            reflection[row][col] -= 2 * normal[row] * normal[col]
        reflection[row][3] = 2 * ground_z * normal[row]
    result = reflection @ camera_matrix
    # Keep the camera right-handed. The compositor flips this image horizontally
    # to recover the true planar reflection (for both perspective and ortho).
    for row in range(3):
        result[row][0] *= -1.0
    return result


def grounded_hdri_directions(origins, rays, ground):
    # Intersect a raised panorama dome, flattening only its bottom cap.
    import numpy as np
    cx, cy, floor_z, capture_height = ground[:4]
    relative = origins - np.array((cx, cy, floor_z + capture_height))
    if len(ground) < 5:  # Previously queued jobs retain their original mapping.
        valid = (rays[:, 2] < -1e-6) & (origins[:, 2] > floor_z)
        distance = (floor_z - origins[valid, 2]) / rays[valid, 2]
        hits = relative[valid] + distance[:, None] * rays[valid]
    else:
        radius = capture_height / math.sin(math.radians(max(1., min(80., ground[4]))))
        b = np.sum(relative * rays, axis=1)
        discriminant = b * b - np.sum(relative * relative, axis=1) + radius * radius
        distance = -b + np.sqrt(np.maximum(discriminant, 0))
        valid = (discriminant >= 0) & (distance > 0) & (origins[:, 2] > floor_z)
        floor_distance = np.full(len(rays), np.inf)
        down = rays[:, 2] < -1e-6
        floor_distance[down] = (floor_z - origins[down, 2]) / rays[down, 2]
        # Avoid infinity times zero for horizontal rays.
        floor_hits = relative + np.where(down, floor_distance, 0)[:, None] * rays
        floor_valid = down & (floor_distance > 0) & (floor_distance < distance) & (np.sum(floor_hits * floor_hits, axis=1) <= radius * radius)
        distance = np.where(floor_valid, floor_distance, distance)
        hits = relative[valid] + distance[valid, None] * rays[valid]
    result = rays.copy()
    result[valid] = hits / np.linalg.norm(hits, axis=1)[:, None]
    return result


def project_hdri_background(scene, job):
    # A shared camera-ray plate also works with engines that cannot split the
    # world shader by ray type (BlendLuxCore). Keep radiance linear for the
    # existing common postprocess, and never change illumination/reflections.
    import numpy as np
    source = bpy.data.images.load(job["HdriFilePath"], check_existing=True)
    source_width, source_height = source.size
    pixels = np.empty(source_width * source_height * 4, dtype=np.float32)
    source.pixels.foreach_get(pixels)
    pixels = pixels.reshape(source_height, source_width, 4)
    camera = scene.camera
    width, height = job["Width"], job["Height"]
    corners = camera.data.view_frame(scene=scene)
    tangent_x = max(abs(v.x / v.z) for v in corners) if camera.data.type != "ORTHO" else 0.0
    tangent_y = max(abs(v.y / v.z) for v in corners) if camera.data.type != "ORTHO" else 0.0
    zoom = max(10.0, min(500.0, job["HdriBackgroundZoomPercent"])) / 100.0
    ground = job.get("HdriGroundProjection")
    if ground:
        zoom = 1.0  # Physical camera rays, matching the Vulkan floor placement.
    ndc_x = (np.arange(width, dtype=np.float32) + .5) * 2 / width - 1
    eye = np.array(camera.matrix_world.translation, dtype=np.float32)
    ortho_width = max(abs(v.x) for v in corners)
    ortho_height = max(abs(v.y) for v in corners)
    basis = np.array(camera.matrix_world.to_3x3(), dtype=np.float32)
    right, up, forward = basis[:, 0], basis[:, 1], -basis[:, 2]
    x = ((np.arange(width, dtype=np.float32) + .5) * 2 / width - 1) * tangent_x / zoom
    yaw, tilt = math.radians(job["HdriRotationDegrees"] + 90), math.radians(job["HdriTiltDegrees"])
    cy, sy, ct, st = math.cos(yaw), math.sin(yaw), math.cos(tilt), math.sin(tilt)
    output = np.ones((height, width, 4), dtype=np.float32)
    for row in range(height):
        # Blender image buffers are bottom-up, unlike the Vulkan upload.
        y = ((row + .5) * 2 / height - 1) * tangent_y / zoom
        rays = forward + x[:, None] * right + y * up
        rays /= np.linalg.norm(rays, axis=1)[:, None]
        if ground:
            origins = np.broadcast_to(eye, rays.shape).copy()
            if camera.data.type == "ORTHO":
                origins += ndc_x[:, None] * ortho_width * right
                origins += ((row + .5) * 2 / height - 1) * ortho_height * up
            rays = grounded_hdri_directions(origins, rays, ground)
        ry = ct * rays[:, 1] - st * rays[:, 2]
        rz = np.clip(st * rays[:, 1] + ct * rays[:, 2], -1, 1)
        rx, ry = cy * rays[:, 0] - sy * ry, sy * rays[:, 0] + cy * ry
        u = np.mod(.5 - np.arctan2(ry, rx) / (2 * math.pi), 1)
        v = 1 - np.arccos(rz) / math.pi
        px, py = u * source_width - .5, np.clip(v * source_height - .5, 0, source_height - 1)
        ix, iy = np.floor(px).astype(np.intp), np.floor(py).astype(np.intp)
        fx, fy = (px - ix)[:, None], (py - iy)[:, None]
        nx, ny = (ix + 1) % source_width, np.minimum(iy + 1, source_height - 1)
        ix %= source_width
        lower = pixels[iy, ix, :3] * (1 - fx) + pixels[iy, nx, :3] * fx
        upper = pixels[ny, ix, :3] * (1 - fx) + pixels[ny, nx, :3] * fx
        output[row, :, :3] = (lower * (1 - fy) + upper * fy) * job["HdriStrength"]
    image = bpy.data.images.new("Camera-matched HDRI background", width, height, alpha=True, float_buffer=True)
    image.colorspace_settings.name = "Non-Color"
    image.pixels.foreach_set(output.reshape(-1))
    image.pack()
    return image


def render_isolated_ground_reference(scene, job, samples, reflection,
                                     render_uses_gpu, render_backend, accumulator=None):
    if not reflection:
        return project_hdri_background(scene, job), render_uses_gpu, render_backend
    ground = bpy.data.objects.get("Power Surfacing Ground Plane")
    camera = scene.camera
    camera_matrix = camera.matrix_world.copy()
    visibility = [(obj, obj.hide_render) for obj in scene.objects]
    settings = scene.render.image_settings
    original = (scene.render.filepath, settings.file_format, settings.color_mode,
                settings.color_depth, scene.render.film_transparent, scene.render.use_compositing)
    engine = scene.render.engine
    pipeline = camera.data.luxcore.imagepipeline if engine == "LUXCORE" else None
    transparent = pipeline.transparent_film if pipeline else False
    sample_settings = scene.cycles if engine == "CYCLES" else (
        scene.luxcore.halt if engine == "LUXCORE" else None)
    original_samples = sample_settings.samples if sample_settings else None
    name = f"object_reflections_{samples}" if reflection else "isolated_background"
    try:
        # The floor is absent from *all* rays, not merely hidden from the camera:
        # it cannot block HDRI light, create caustics, or bounce light into objects.
        if ground is not None:
            ground.hide_render = True
        if reflection:
            if ground is None:
                raise RuntimeError("A reflection reference requires a ground plane.")
            normal = Vector(ground.get("viewport_ground_normal", (0,0,1)))
            camera.matrix_world = reflected_camera_matrix(camera_matrix, normal.dot(ground.location), normal)
        else:
            for obj, hidden in visibility:
                obj.hide_render = hidden or obj.type not in {"CAMERA", "LIGHT"}
        scene.render.film_transparent = reflection
        if pipeline:
            pipeline.transparent_film = reflection
        if sample_settings:
            sample_settings.samples = samples
        scene.render.use_compositing = False
        settings.file_format = "OPEN_EXR"
        settings.color_mode = "RGBA"
        settings.color_depth = "32"
        scene.render.filepath = os.path.join(os.path.dirname(job["ImageFilePath"]),
                                            "PowerSurfacing_" + name + ".exr")
        bpy.context.view_layer.update()
        if accumulator is not None:
            render_uses_gpu, render_backend = render_cycles_batch(
                scene, accumulator, samples, render_uses_gpu, render_backend)
        else:
            render_uses_gpu, render_backend = render_with_gpu_fallback(
                scene, engine, render_uses_gpu, render_backend)
        image = bpy.data.images.load(scene.render.filepath, check_existing=False)
    finally:
        camera.matrix_world = camera_matrix
        for obj, hidden in visibility:
            obj.hide_render = hidden
        (scene.render.filepath, settings.file_format, settings.color_mode,
         settings.color_depth, scene.render.film_transparent, scene.render.use_compositing) = original
        if pipeline:
            pipeline.transparent_film = transparent
        if sample_settings:
            sample_settings.samples = original_samples
        bpy.context.view_layer.update()
    return image, render_uses_gpu, render_backend


def add_reflection_fade(tree, source, path, settings):
    import numpy as np
    if float(settings.get("ReflectionFadePercent", 20)) >= 100:
        return source
    distance = bpy.data.images.load(path, check_existing=False)
    width, height = distance.size
    pixels = np.empty(width*height*4, dtype=np.float32)
    distance.pixels.foreach_get(pixels)
    values = post_reflection_fade(np.ones((height,width,4), dtype=np.float32),
                                  pixels.reshape(height,width,4), settings)
    bpy.data.images.remove(distance)
    weight = bpy.data.images.new("Viewport reflection fade", width, height, alpha=True, float_buffer=True)
    weight.colorspace_settings.name = "Non-Color"
    values[:,:,3] = 1
    weight.pixels.foreach_set(values.astype(np.float32).reshape(-1))
    image = tree.nodes.new("CompositorNodeImage")
    image.image = weight
    factor = tree.nodes.new("CompositorNodeRGBToBW")
    tree.links.new(image.outputs["Image"], factor.inputs["Image"])
    rgb = tree.nodes.new("ShaderNodeVectorMath")
    rgb.operation = "SCALE"
    tree.links.new(source, rgb.inputs[0])
    tree.links.new(factor.outputs[0], rgb.inputs["Scale"])
    separate = tree.nodes.new("CompositorNodeSeparateColor")
    separate.mode = "RGB"
    tree.links.new(source, separate.inputs["Image"])
    alpha = tree.nodes.new("ShaderNodeMath")
    alpha.operation = "MULTIPLY"
    tree.links.new(separate.outputs["Alpha"], alpha.inputs[0])
    tree.links.new(factor.outputs[0], alpha.inputs[1])
    result = tree.nodes.new("CompositorNodeSetAlpha")
    if "Type" in result.inputs:
        result.inputs["Type"].default_value = "Replace Alpha"
    else:
        result.mode = "REPLACE_ALPHA"
    tree.links.new(rgb.outputs["Vector"], result.inputs["Image"])
    tree.links.new(alpha.outputs[0], result.inputs["Alpha"])
    return result.outputs["Image"]


def cache_reflection_distance(scene, job, ground):
    # A geometry-only BVH works identically for Cycles, EEVEE and BlendLuxCore.
    # The map measures actual reflected hit to receiver screen separation, not
    # distance from a guessed screen-space floor line. It is captured once/job.
    import numpy as np
    from mathutils.bvhtree import BVHTree
    from bpy_extras.object_utils import world_to_camera_view
    depsgraph = bpy.context.evaluated_depsgraph_get()
    vertices, triangles = [], []
    for instance in depsgraph.object_instances:
        obj = instance.object
        if obj.type != "MESH" or obj.original == ground or obj.hide_render:
            continue
        mesh = obj.to_mesh()
        try:
            mesh.calc_loop_triangles()
            offset = len(vertices)
            vertices.extend(instance.matrix_world @ v.co for v in mesh.vertices)
            triangles.extend(tuple(offset + index for index in tri.vertices) for tri in mesh.loop_triangles)
        finally:
            obj.to_mesh_clear()
    bvh = BVHTree.FromPolygons(vertices, triangles, all_triangles=True) if triangles else None
    camera = scene.camera
    normal = Vector(ground.get("viewport_ground_normal", (0,0,1)))
    mirrored = reflected_camera_matrix(camera.matrix_world, normal.dot(ground.location), normal)
    corners = camera.data.view_frame(scene=scene)
    left, right = min(v.x for v in corners), max(v.x for v in corners)
    bottom, top = min(v.y for v in corners), max(v.y for v in corners)
    z = corners[0].z
    width, height = job["Width"], job["Height"]
    values = np.full((height, width, 4), 1e6, dtype=np.float32)
    values[:, :, 3] = 1
    for y in range(height):
        if y % 64 == 0:
            progress(41, f"Reflection-distance map: {100*y//height}%")
        local_y = bottom + (top-bottom)*(y+.5)/height
        for x in range(width):
            if bvh is None:
                continue
            local = Vector((left+(right-left)*(x+.5)/width, local_y, z))
            if camera.data.type == "ORTHO":
                origin = mirrored @ Vector((local.x, local.y, 0))
                direction = mirrored.to_3x3() @ Vector((0,0,-1))
            else:
                origin = mirrored.translation
                direction = mirrored.to_3x3() @ local.normalized()
            hit, _, _, _ = bvh.ray_cast(origin, direction.normalized())
            if hit is not None:
                projected = world_to_camera_view(scene, camera, hit)
                if projected.z > 0:
                    dx = (projected.x - (width-x-.5)/width) * width / height
                    dy = projected.y - (y+.5)/height
                    # Save canonical orientation; reflection pixels are flipped later.
                    values[y, width-1-x, :3] = math.sqrt(dx*dx+dy*dy)
    image = bpy.data.images.new("Reflection distance", width, height, alpha=True, float_buffer=True)
    try:
        image.colorspace_settings.name = "Non-Color"
        image.pixels.foreach_set(values.reshape(-1))
        image.file_format = "OPEN_EXR"
        image.filepath_raw = os.path.join(os.path.dirname(job["ImageFilePath"]), "Post_ReflectionDistance.exr")
        image.save()
        return os.path.abspath(image.filepath_raw)
    finally:
        bpy.data.images.remove(image)


def prepare_object_reflections(scene, job, render_uses_gpu, render_backend):
    if not (scene.render.engine in {"CYCLES", "LUXCORE"}
            or scene.render.engine.startswith("BLENDER_EEVEE")):
        raise RuntimeError("Object-only ground reflections require Cycles, LuxCore, or EEVEE.")
    ground = bpy.data.objects["Power Surfacing Ground Plane"]
    ground.hide_render = True
    reflection_distance = (cache_reflection_distance(scene, job, ground)
        if job.get("CachePostProcess", False) or job["GroundReflectivity"] > 0 else None)
    samples = render_sample_stages(job)[0] if scene.render.engine == "CYCLES" else job["Samples"]
    strength = min(1.0, max(0.0, job["GroundReflectivity"]))
    capture_reflection_ao = (scene.render.engine == "CYCLES"
                             and bool(job.get("ContactOcclusionEnabled", True)))
    reflection_passes = {"Combined"}
    if capture_reflection_ao:
        reflection_passes.update(CONTACT_OCCLUSION_PASSES)
    accumulator = (CyclesSampleAccumulator(job["Samples"], reflection_passes)
                   if scene.render.engine == "CYCLES" else None)
    progress(40, "Preparing object-only ground reflections (no HDRI reflection)...")
    reflected_ao = None
    if strength > 0 or job.get("CachePostProcess", False):
        set_render_stage(f"Ground reflections — samples 1–{samples}", 40, 41,
                         sample_target=job["Samples"] if accumulator else 0)
        reflected, render_uses_gpu, render_backend = render_isolated_ground_reference(
            scene, job, samples, True, render_uses_gpu, render_backend, accumulator)
        if capture_reflection_ao:
            reflected_ao = capture_rendered_contact_occlusion(
                "Power Surfacing Reflection Ambient Occlusion", accumulator)
    else:
        reflected = bpy.data.images.new("Empty object reflections", job["Width"], job["Height"],
                                        alpha=True, float_buffer=True)
        reflected.generated_color = (0, 0, 0, 0)
    if job["TransparentBackground"]:
        background = bpy.data.images.load(job["BackgroundImagePath"], check_existing=False)
    else:
        progress(42, "Preparing unchanged HDRI background...")
        set_render_stage("HDRI background", 41, 42)
        background, render_uses_gpu, render_backend = render_isolated_ground_reference(
            scene, job, min(16, max(4, job["Samples"])), False, render_uses_gpu, render_backend)
    scene.render.film_transparent = True
    if scene.render.engine == "LUXCORE":
        scene.camera.data.luxcore.imagepipeline.transparent_film = True
    scene.render.image_settings.color_mode = "RGB"
    result = {"Object reflections": reflected, "Background": background,
            "Reflection distance": reflection_distance,
            "Reflection fade settings": job.get("PostProcessDefaults", {}),
            "Reflection strength": strength, "Reflection samples": samples,
            "Sample accumulator": accumulator,
            "Reflection blur": round((1.0 - strength) * min(job["Width"], job["Height"]) * 0.025)}
    if reflected_ao is not None:
        result["Reflection ambient occlusion"] = reflected_ao
    return result, render_uses_gpu, render_backend


def ground_shadow_pixels(shadowed, clean, foreground):
    import numpy as np
    weights = np.array((0.2126, 0.7152, 0.0722), dtype=np.float32)
    uncovered = 1.0 - np.clip(foreground[:, 3], 0.0, 1.0)
    floor_light = np.maximum(shadowed[:, :3] - foreground[:, :3], 0.0) @ weights
    reference = np.maximum(clean[:, :3], 0.0) @ weights * uncovered
    ratio = np.ones(len(reference), dtype=np.float32)
    # Unlit or fully occluded pixels have no useful floor measurement. Do not
    # manufacture black shadows there, or multiply antialiased coverage twice.
    valid = (reference > 1e-6) & (uncovered > 1e-4)
    np.divide(floor_light, reference, out=ratio, where=valid)
    ratio = np.clip(np.nan_to_num(ratio, nan=1.0, posinf=1.0, neginf=0.0), 0.0, 1.0)
    result = np.ones((len(ratio), 4), dtype=np.float32)
    result[:, :3] = ratio[:, None]
    return result


def prepare_ground_shadow_reference(scene, job, render_uses_gpu, render_backend):
    import numpy as np
    ground = bpy.data.objects["Power Surfacing Ground Plane"]
    visibility = [(obj, obj.hide_render) for obj in scene.objects]
    settings = scene.render.image_settings
    pipeline = scene.camera.data.luxcore.imagepipeline if scene.render.engine == "LUXCORE" else None
    original = (scene.render.filepath, settings.file_format, settings.color_mode,
                settings.color_depth, scene.render.film_transparent)
    original_transparent = pipeline.transparent_film if pipeline else False
    references = []

    def capture(name, hide_ground, hide_objects):
        nonlocal render_uses_gpu, render_backend
        stage_index = len(references)
        set_render_stage("Ground shadows — " + ("clean floor", "shadowed floor", "objects only")[stage_index],
                         42 + stage_index * 0.5, 42.5 + stage_index * 0.5)
        for obj, hidden in visibility:
            obj.hide_render = hide_ground if obj == ground else (
                hidden or (hide_objects and obj.type not in {"CAMERA", "LIGHT", "LIGHT_PROBE"}))
        scene.render.filepath = os.path.join(os.path.dirname(job["ImageFilePath"]),
                                            "PowerSurfacing_" + name + ".exr")
        bpy.context.view_layer.update()
        render_uses_gpu, render_backend = render_with_gpu_fallback(
            scene, scene.render.engine, render_uses_gpu, render_backend)
        image = bpy.data.images.load(scene.render.filepath, check_existing=False)
        references.append(image)
        pixels = np.empty(len(image.pixels), dtype=np.float32)
        image.pixels.foreach_get(pixels)
        return pixels.reshape(-1, 4)

    try:
        settings.file_format = "OPEN_EXR"
        settings.color_mode = "RGBA"
        settings.color_depth = "32"
        scene.render.film_transparent = True
        if pipeline:
            pipeline.transparent_film = True
        progress(41, "Measuring ground shadows without reflective lighting...")
        clean = capture("shadow_clean_ground", False, True)
        shadowed = capture("shadowed_ground", False, False)
        foreground = capture("shadow_foreground", True, False)
        result = bpy.data.images.new("Power Surfacing Ground Shadows",
                                     job["Width"], job["Height"], alpha=True, float_buffer=True)
        result.colorspace_settings.name = "Linear Rec.709"
        result.pixels.foreach_set(ground_shadow_pixels(shadowed, clean, foreground).ravel())
        result.update()
        # Generated pixel buffers are not preserved by pack_all alone. Embed
        # the measured mask so reopening the saved .blend retains its shadows.
        result.pack()
    finally:
        for obj, hidden in visibility:
            obj.hide_render = hidden
        (scene.render.filepath, settings.file_format, settings.color_mode,
         settings.color_depth, scene.render.film_transparent) = original
        if pipeline:
            pipeline.transparent_film = original_transparent
        for image in references:
            bpy.data.images.remove(image)
        bpy.context.view_layer.update()
    return result, render_uses_gpu, render_backend


def prepare_ground_catcher(scene, job, render_uses_gpu, render_backend):
    if not job["GroundPlaneEnabled"]:
        return None, render_uses_gpu, render_backend
    references, render_uses_gpu, render_backend = prepare_object_reflections(
        scene, job, render_uses_gpu, render_backend)
    ground = bpy.data.objects["Power Surfacing Ground Plane"]
    if scene.render.engine == "CYCLES":
        # Keep the native progressively sampled shadow catcher, but no glossy
        # floor response, no reflection in objects, and no ground bounce light.
        ground.hide_render = False
        ground.is_shadow_catcher = True
        ground.visible_diffuse = False
        ground.visible_glossy = False
        ground.visible_transmission = False
        for layer in scene.view_layers:
            layer.cycles.use_pass_shadow_catcher = True
            layer.update_render_passes()
        references["Native shadows"] = True
    else:
        shadows, render_uses_gpu, render_backend = prepare_ground_shadow_reference(
            scene, job, render_uses_gpu, render_backend)
        references["Ground shadows"] = shadows
        # The measurement surface is absent from the actual model/reflection
        # renders, so it cannot reflect the HDRI or illuminate the model.
        ground.hide_render = True
    return references, render_uses_gpu, render_backend


def configure_exposure(scene, exposure_percent):
    exposure_percent = min(300.0, max(0.0, float(exposure_percent)))
    scene.view_settings.exposure = (
        -32.0 if exposure_percent <= 0.0
        else math.log2(exposure_percent / 100.0))


def configure_color_management(scene, view_transform, agx_look):
    transform_names = {
        "Standard": "Standard",
        "Agx": "AgX",
        "KhronosPbrNeutral": "Khronos PBR Neutral",
        "Aces20": "ACES 2.0",
        "Aces13": "ACES 1.3",
    }
    requested_transform = transform_names.get(view_transform)
    if requested_transform is None:
        raise RuntimeError(f"Unknown view transform: {view_transform}")
    try:
        # Only change the display/view, not the scene-linear working space or
        # material colors. Blender's native OCIO transform handles ACES conversion.
        # PNG previews and the color-preserving backplate compositor target sRGB.
        scene.display_settings.display_device = "sRGB"
        scene.view_settings.view_transform = requested_transform
    except (TypeError, ValueError) as error:
        raise RuntimeError(
            f"View transform '{requested_transform}' is unavailable in this Blender "
            "installation. Choose another view transform in Blender Render Settings. "
            "The built-in ACES views require Blender 5.0 or newer.") from error

    # Reset the look when changing transforms, including in the persistent session.
    scene.view_settings.look = "None"
    if view_transform != "Agx":
        print(f"Color management: {requested_transform}; look: None; "
              f"exposure: {scene.view_settings.exposure:.2f} stops", flush=True)
        return

    look_names = {
        "None": "None",
        "VeryLowContrast": "Very Low Contrast",
        "LowContrast": "Low Contrast",
        "MediumLowContrast": "Medium Low Contrast",
        "MediumHighContrast": "Medium High Contrast",
        "HighContrast": "High Contrast",
        "VeryHighContrast": "Very High Contrast",
    }
    requested = look_names.get(agx_look, "Medium High Contrast")
    candidates = (requested, "AgX - " + requested)
    for candidate in candidates:
        try:
            scene.view_settings.look = candidate
            print(f"Color management: {requested_transform}; look: {candidate}; "
                  f"exposure: {scene.view_settings.exposure:.2f} stops", flush=True)
            return
        except (TypeError, ValueError):
            pass
    raise RuntimeError(
        f"AgX look '{requested}' is unavailable in this Blender installation. "
        "Choose another look in Blender Render Settings.")


def configure_ambient_only_preview(scene, job, minimum, maximum):
    # Native AO needs a surface closure, not a pure emission shader. The
    # compositor supplies white independently while keeping this coverage.
    materials = {}
    for obj in scene.objects:
        if obj.type == "MESH":
            if not obj.material_slots:
                obj.data.materials.append(None)
            for slot in obj.material_slots:
                source = slot.material
                if source not in materials:
                    materials[source] = contact_data_material(source)
                slot.link = "OBJECT"
                slot.material = materials[source]
    for layer in scene.view_layers:
        layer.cycles.use_pass_shadow_catcher = False
    settings = configure_contact_occlusion(scene, dict(job, ContactOcclusionEnabled=True),
                                           minimum, maximum)
    settings["AO only"] = True
    return settings


def render_job(job_path):
    job = load_job(job_path)
    ambient_only = bool(job.get("AmbientOcclusionOnly", False))
    if ambient_only:
        if job.get("RenderEngineId", "CYCLES") != "CYCLES":
            raise RuntimeError("AO-only preview currently requires Cycles.")
        job = dict(job, TransparentBackground=True, GroundReflectivity=0,
                   ExposurePercent=100, ViewTransform="Standard", AgxLook="None")
        job["PostProcessDefaults"] = dict(job.get("PostProcessDefaults", {}),
            Exposure=0, ViewTransform="Standard", AgxLook="None", GroundEnabled=False,
            ReflectionStrength=0, BackgroundTop=[1, 1, 1], BackgroundBottom=[1, 1, 1],
            AmbientOcclusionEnabled=True,
            AmbientOcclusionStrength=job.get("ContactOcclusionStrength", 1.0))
    set_render_stage("Preparing renderer", 20, 40)
    progress(20, "Importing glTF scene...")
    scene = create_empty_scene()
    bpy.ops.import_scene.gltf(filepath=job["SceneFilePath"])
    bpy.context.view_layer.update()
    for pass_index, obj in enumerate(sorted(
            (item for item in scene.objects if item.type == "MESH"),
            key=lambda item: item.name), 1):
        obj.pass_index = min(pass_index, 32767)
    for pass_index, material in enumerate(sorted(
            bpy.data.materials, key=lambda item: item.name), 1):
        material.pass_index = min(pass_index, 32767)
    imported_materials = tuple(bpy.data.materials)
    minimum, maximum = mesh_bounds()
    rotate_turntable_objects(scene, job, minimum, maximum)
    # Keep original bounds for floor placement, AO radius and camera clipping,
    # so these settings do not change as an asymmetric model turns.

    engine_id = job.get("RenderEngineId", "CYCLES")
    available_engines = available_render_engine_ids()
    if engine_id not in available_engines:
        raise RuntimeError(
            f"Render engine {engine_id} is not available. "
            f"Available engines: {', '.join(sorted(available_engines))}")

    progress(30, f"Configuring {engine_id} materials, HDRI, and exposure...")
    scene.render.engine = engine_id
    # Post-processing shares the persistent Blender process. Its EXR writer
    # uses an output override; a new render must follow its own view settings.
    scene.render.image_settings.color_management = "FOLLOW_SCENE"
    configure_exposure(scene, job.get("ExposurePercent", 100.0))
    configure_color_management(scene, job.get("ViewTransform", "Agx"),
                               job.get("AgxLook", "MediumHighContrast"))
    render_uses_gpu, device_status, render_backend = configure_render_device(
        scene, engine_id)
    progress(34, device_status)
    if engine_id == "CYCLES":
        scene.cycles.samples = job["Samples"]
        # A persistent worker must never inherit the previous job's subset.
        scene.cycles.use_sample_subset = False
        scene.cycles.sample_offset = 0
        scene.cycles.diffuse_bounces = max(
            0, min(12, int(job.get("CyclesDiffuseBounces", 2))))
        # The compositor applies one consistent OIDN pass for every engine.
        scene.cycles.use_denoising = False
    elif engine_id == "LUXCORE" and hasattr(scene, "luxcore"):
        scene.luxcore.halt.enable = True
        scene.luxcore.halt.use_samples = True
        scene.luxcore.halt.samples = job["Samples"]
        scene.luxcore.denoiser.enabled = False
    elif engine_id.startswith("BLENDER_EEVEE") and hasattr(scene, "eevee"):
        reflective_ground = job["GroundPlaneEnabled"] and job["GroundReflectivity"] > 0.0
        if hasattr(scene.eevee, "use_raytracing"):
            scene.eevee.use_raytracing = reflective_ground
        elif hasattr(scene.eevee, "use_ssr"):
            scene.eevee.use_ssr = reflective_ground
        options = getattr(scene.eevee, "ray_tracing_options", None)
        if options is not None:
            mirror_ground = reflective_ground and job["GroundReflectivity"] >= 1.0
            options.resolution_scale = "1" if mirror_ground else "2"
            options.use_denoise = not mirror_ground
    scene.render.resolution_x = job["Width"]
    scene.render.resolution_y = job["Height"]
    scene.render.resolution_percentage = 100
    scene.render.dither_intensity = 0 if ambient_only else 1
    scene.render.image_settings.file_format = "PNG"
    scene.render.image_settings.color_depth = "8"
    scene.render.image_settings.color_mode = (
        "RGBA" if job["TransparentBackground"] else "RGB")
    scene.render.film_transparent = job["TransparentBackground"]
    scene.render.filepath = job["ImageFilePath"]
    if ambient_only:
        scene.world = bpy.data.worlds.new("Power Surfacing AO-only World")
        scene.world.use_nodes = True
        scene.world.node_tree.nodes["Background"].inputs["Strength"].default_value = 0
    else:
        configure_world(job)
    configure_camera(job, minimum, maximum)
    ground_material = add_ground_plane(job, minimum, maximum)
    contact_occlusion = None if ambient_only else configure_contact_occlusion(
        scene, job, minimum, maximum)
    if ambient_only:
        contact_occlusion = configure_ambient_only_preview(scene, job, minimum, maximum)
    if engine_id == "LUXCORE":
        configure_luxcore_materials()
        scene.camera.data.luxcore.imagepipeline.transparent_film = job["TransparentBackground"]
        # Combine lighting passes in scene-linear space; Blender applies the
        # selected exposure/view/look once, after the diffuse replacement.
        scene.camera.data.luxcore.imagepipeline.tonemapper.enabled = False
    progress(40, "Configuring OpenImageDenoise smoothing pass...")
    configure_oidn_compositor(
        scene, job["UseDenoising"], contact_occlusion=contact_occlusion)

    ground_catcher = None
    if not ambient_only:
        ground_catcher, render_uses_gpu, render_backend = prepare_ground_catcher(
            scene, job, render_uses_gpu, render_backend)
    object_reflections = ground_catcher is not None and "Object reflections" in ground_catcher
    if object_reflections and contact_occlusion and contact_occlusion.get("Reflection image") is not None:
        ground_catcher["Reflection ambient occlusion"] = contact_occlusion["Reflection image"]
    cache_paths = None
    cache_background = None
    if job.get("CachePostProcess", False):
        if ambient_only:
            cache_background = bpy.data.images.new("AO-only White Background", job["Width"], job["Height"],
                                                   alpha=True, float_buffer=True)
            cache_background.generated_color = (1, 1, 1, 1)
            cache_background.pack()
        elif ground_catcher:
            cache_background = ground_catcher["Background"]
        elif job["TransparentBackground"]:
            cache_background = bpy.data.images.load(job["BackgroundImagePath"], check_existing=False)
        else:
            set_render_stage("HDRI background", 40, 43)
            cache_background, render_uses_gpu, render_backend = render_isolated_ground_reference(
                scene, job, 4, False, render_uses_gpu, render_backend)
        # Render a transparent object layer even for an HDRI backplate.
        scene.render.film_transparent = True
        if engine_id == "LUXCORE":
            scene.camera.data.luxcore.imagepipeline.transparent_film = True
        scene.render.image_settings.color_mode = "RGBA"
        directory = os.path.dirname(job["ImageFilePath"])
        cache_paths = {name: os.path.join(directory, "Post_" + name + ".exr")
                       for name in ("Foreground", "Shadows", "Background", "Reflections")}
        if not ambient_only:
            cache_paths.update({name: os.path.join(directory, "Post_" + name + ".exr")
                for name in ("LightingRaw", "Diffuse", "Specular", "LightingNormal", "LightingAlbedo")})
        if job.get("CacheProductionPasses", False) and engine_id == "CYCLES":
            cache_paths.update({"Pass_" + name: os.path.join(
                directory, "Post_Pass_" + name + ".exr") for name in (
                "Alpha", "Depth", "ObjectID", "MaterialID", "Normal", "Transmission", "Emission",
                "ObjectCryptomatte00", "ObjectCryptomatte01", "ObjectCryptomatte02",
                "MaterialCryptomatte00", "MaterialCryptomatte01", "MaterialCryptomatte02",
                "DiffuseDirect", "DiffuseIndirect", "GlossyDirect", "GlossyIndirect",
                "TransmissionDirect", "TransmissionIndirect", "VolumeDirect", "VolumeIndirect",
                 "Environment", "AmbientOcclusion", "Position", "MotionVector", "Albedo")})
        if contact_occlusion is not None:
            cache_paths["AmbientOcclusion"] = os.path.join(directory, "Post_AmbientOcclusion.exr")
            if object_reflections:
                cache_paths["ReflectionAmbientOcclusion"] = os.path.join(
                    directory, "Post_ReflectionAmbientOcclusion.exr")
    linear_output_path = job.get("LinearImageFilePath")
    if ground_catcher is not None or linear_output_path or cache_paths:
        configure_oidn_compositor(scene, job["UseDenoising"], ground_catcher,
                                  preserve_background_color=job["TransparentBackground"],
                                  linear_output_path=linear_output_path, cache_paths=cache_paths,
                                  contact_occlusion=contact_occlusion, capture_job=job)
    if cache_paths:
        tree = scene.compositing_node_group
        background_node = tree.nodes.new("CompositorNodeImage")
        background_node.image = cache_background
        add_linear_render_output(scene, tree, background_node.outputs["Image"],
                                 cache_paths["Background"], "Post Cache Background")
        if ground_catcher is None and (not job["TransparentBackground"] or ambient_only):
            output = next(n for n in tree.nodes if n.type == "GROUP_OUTPUT")
            beauty = output.inputs["Image"].links[0].from_socket
            tree.links.new(alpha_over_linear(tree, background_node.outputs["Image"], beauty), output.inputs["Image"])

    if job.get("SaveBlendFile", True):
        progress(44, "Saving Blender scene...")
        try:
            bpy.ops.file.pack_all()
        except RuntimeError as error:
            print(f"Unable to pack every Blender asset: {error}", flush=True)
        bpy.ops.wm.save_as_mainfile(filepath=job["BlendFilePath"])

    progress(48, f"Rendering with {engine_id} and OpenImageDenoise...")
    target_samples = max(1, int(job["Samples"]))
    if engine_id == "CYCLES":
        stages = render_sample_stages(job)
    else:
        stages = [target_samples]

    final_image_path = job["ImageFilePath"]
    image_root, image_extension = os.path.splitext(final_image_path)
    accumulator = CyclesSampleAccumulator(target_samples) if engine_id == "CYCLES" else None
    for stage_index, stage_samples in enumerate(stages):
        previous_samples = accumulator.completed if accumulator else 0
        stage_path = (final_image_path if stage_samples == target_samples else
                      f"{image_root}_{stage_samples}_samples{image_extension}")
        scene.render.filepath = stage_path
        # Overall is a sample-work estimate; the current-pass bar uses the
        # actual native sample counter and restarts for every pass.
        stage_percent = 48 + 46 * previous_samples / target_samples
        stage_end = 48 + 46 * stage_samples / target_samples
        if (object_reflections and (ground_catcher["Reflection strength"] > 0 or cache_paths)
                and stage_samples != ground_catcher["Reflection samples"]):
            midpoint = (stage_percent + stage_end) / 2
            reflection_accumulator = ground_catcher.get("Sample accumulator")
            reflection_start = reflection_accumulator.completed if reflection_accumulator else 0
            set_render_stage(f"Ground reflections — adding samples {reflection_start + 1}–{stage_samples}",
                             stage_percent, midpoint, reflection_start,
                             target_samples if reflection_accumulator else 0)
            previous_reflection = ground_catcher["Object reflections"]
            reflected, render_uses_gpu, render_backend = render_isolated_ground_reference(
                scene, job, stage_samples, True, render_uses_gpu, render_backend, reflection_accumulator)
            tree = scene.compositing_node_group if hasattr(scene, "compositing_node_group") else scene.node_tree
            tree.nodes["Power Surfacing Object Reflections"].image = reflected
            previous_reflection_ao = ground_catcher.get("Reflection ambient occlusion")
            if previous_reflection_ao is not None and reflection_accumulator is not None:
                reflected_ao = capture_rendered_contact_occlusion(
                    "Power Surfacing Reflection Ambient Occlusion", reflection_accumulator)
                tree.nodes["Power Surfacing Reflection Ambient Occlusion"].image = reflected_ao
                ground_catcher["Reflection ambient occlusion"] = reflected_ao
                if previous_reflection_ao.users == 0:
                    bpy.data.images.remove(previous_reflection_ao)
            ground_catcher["Object reflections"] = reflected
            ground_catcher["Reflection samples"] = stage_samples
            if previous_reflection.users == 0:
                bpy.data.images.remove(previous_reflection)
            stage_percent = midpoint
        stage_label = (f"Model — final {stage_samples}-sample render" if stage_samples == target_samples else
                       f"Model — {stage_samples}-sample preview (target {target_samples})")
        if ambient_only:
            stage_label = stage_label.replace("Model", "AO-only preview", 1)
        if accumulator:
            stage_label += f" — adding samples {previous_samples + 1}–{stage_samples}"
        set_render_stage(stage_label, stage_percent, stage_end, previous_samples,
                         target_samples if accumulator else 0)
        stage_linear_path = None
        stage_cache = {}
        if cache_paths:
            tree = scene.compositing_node_group
            for name in cache_paths:
                node_name = "Post Cache " + name
                if node_name in tree.nodes:
                    stage_cache[name] = set_linear_render_output_path(scene,
                        os.path.splitext(stage_path)[0] + "_" + name.lower() + ".exr", node_name)
        if linear_output_path:
            linear_root, linear_extension = os.path.splitext(linear_output_path)
            stage_linear_path = set_linear_render_output_path(scene,
                linear_output_path if stage_samples == target_samples else
                f"{linear_root}_{stage_samples}_samples{linear_extension}")
        if accumulator:
            render_uses_gpu, render_backend = render_cycles_batch(
                scene, accumulator, stage_samples, render_uses_gpu, render_backend)
        else:
            render_uses_gpu, render_backend = render_with_gpu_fallback(
                scene, engine_id, render_uses_gpu, render_backend)
        if stage_linear_path:
            if not os.path.isfile(stage_linear_path) or os.path.getsize(stage_linear_path) == 0:
                raise RuntimeError(f"{engine_id} did not write the scene-linear HDR render: {stage_linear_path}")
            print(f"Scene-linear HDR render written to: {stage_linear_path} "
                  "(32-bit OpenEXR; before exposure, view transform, and gamma)", flush=True)
        if cache_paths:
            if ("AmbientOcclusion" not in stage_cache and
                    stage_cache.get("Pass_AmbientOcclusion")):
                stage_cache["AmbientOcclusion"] = stage_cache["Pass_AmbientOcclusion"]
            defaults = dict(job["PostProcessDefaults"])
            defaults.setdefault("AmbientOcclusionEnabled", contact_occlusion is not None)
            defaults.setdefault("AmbientOcclusionStrength", job.get("ContactOcclusionStrength", 1.0))
            pass_specs = (
                ("Beauty", "Beauty", "Foreground", "Basic", "Color", False, None, "Combined"),
                ("Alpha", "Alpha", "Pass_Alpha", "Basic", "Scalar", True, "Alpha", "Alpha"),
                ("Depth", "Depth", "Pass_Depth", "Basic", "Depth", False, None, "Depth"),
                ("Object ID", "ObjectID", "Pass_ObjectID", "Basic", "Identifier", False, None, "IndexOB"),
                ("Material ID", "MaterialID", "Pass_MaterialID", "Product Compositing", "Identifier", False, None, "IndexMA"),
                ("Transmission", "Transmission", "Pass_Transmission", "Product Compositing", "Color", True, "Transmission", "Transmission Direct + Indirect"),
                ("Emission", "Emission", "Pass_Emission", "Product Compositing", "Color", True, "Emission", "Emission"),
                ("Ambient Occlusion", "AO", "AmbientOcclusion", "Product Compositing", "Scalar", False, None, "Ambient Occlusion"),
                ("Normal", "Normal", "Pass_Normal", "Product Compositing", "Normal", False, None, "Normal"),
                ("Cryptomatte Object 00", "CryptoObject00", "Pass_ObjectCryptomatte00", "Product Compositing", "Identifier", False, None, "CryptoObject00"),
                ("Cryptomatte Object 01", "CryptoObject01", "Pass_ObjectCryptomatte01", "Product Compositing", "Identifier", False, None, "CryptoObject01"),
                ("Cryptomatte Object 02", "CryptoObject02", "Pass_ObjectCryptomatte02", "Product Compositing", "Identifier", False, None, "CryptoObject02"),
                ("Cryptomatte Material 00", "CryptoMaterial00", "Pass_MaterialCryptomatte00", "Product Compositing", "Identifier", False, None, "CryptoMaterial00"),
                ("Cryptomatte Material 01", "CryptoMaterial01", "Pass_MaterialCryptomatte01", "Product Compositing", "Identifier", False, None, "CryptoMaterial01"),
                ("Cryptomatte Material 02", "CryptoMaterial02", "Pass_MaterialCryptomatte02", "Product Compositing", "Identifier", False, None, "CryptoMaterial02"),
                ("Diffuse Direct", "Diffuse.Direct", "Pass_DiffuseDirect", "Production", "Color", True, "DiffuseDirect", "Diffuse Direct × Color"),
                ("Diffuse Indirect", "Diffuse.Indirect", "Pass_DiffuseIndirect", "Production", "Color", True, "DiffuseIndirect", "Diffuse Indirect × Color"),
                ("Glossy (Reflection) Direct", "Glossy.Direct", "Pass_GlossyDirect", "Production", "Color", True, "GlossyDirect", "Glossy Direct × Color"),
                ("Glossy (Reflection) Indirect", "Glossy.Indirect", "Pass_GlossyIndirect", "Production", "Color", True, "GlossyIndirect", "Glossy Indirect × Color"),
                ("Transmission Direct", "Transmission.Direct", "Pass_TransmissionDirect", "Production", "Color", True, "TransmissionDirect", "Transmission Direct × Color"),
                ("Transmission Indirect", "Transmission.Indirect", "Pass_TransmissionIndirect", "Production", "Color", True, "TransmissionIndirect", "Transmission Indirect × Color"),
                ("Volume Direct", "Volume.Direct", "Pass_VolumeDirect", "Production", "Color", True, "VolumeDirect", "Volume Direct"),
                ("Volume Indirect", "Volume.Indirect", "Pass_VolumeIndirect", "Production", "Color", True, "VolumeIndirect", "Volume Indirect"),
                ("Environment", "Environment", "Pass_Environment", "Production", "Color", True, "Environment", "Environment"),
                ("Position", "Position", "Pass_Position", "Production", "Normal", False, None, "Position"),
                ("Motion Vector", "MotionVector", "Pass_MotionVector", "Production", "Normal", False, None, "Vector"),
                ("Albedo", "Albedo", "Pass_Albedo", "Production", "Color", False, None, "Denoising Albedo"),
            )
            preview_kinds = {"Color": 0, "Scalar": 1, "Depth": 2, "Normal": 3, "Identifier": 4}
            render_passes = []
            if job.get("CacheProductionPasses", False):
                for name, layer_name, source, category, preview_kind, adjustable, adjustment_key, native_pass in pass_specs:
                    path = stage_cache.get(source, "")
                    render_passes.append(dict(Name=name, ExrLayerName=layer_name,
                        NativePass=native_pass, FilePath=path, Available=bool(path and os.path.isfile(path)),
                        NativeExactMatch=True, Storage="Float" if preview_kind in ("Depth", "Normal", "Identifier") else "Half",
                        SourceChannels=["A"] if name == "Alpha" else None,
                        PreviewKind=preview_kinds[preview_kind], Supplemental=False,
                        Category=category, Adjustable=adjustable, AdjustmentKey=adjustment_key,
                        UnavailableReason=None if path else "This pass was not returned by the selected Blender render engine."))
            manifest = dict(stage_cache, Version=2, Width=job["Width"], Height=job["Height"],
                            TrialWatermark=job.get("TrialWatermark", False),
                            UseDenoising=job["UseDenoising"],
                            Samples=stage_samples, HdriBackground=not job["TransparentBackground"],
                            BackgroundExposure=float(scene.view_settings.exposure),
                            PostProcessBackend="Blender", Renderer="Blender",
                            CapturePreset=job.get("CapturePreset"), CaptureEngine=engine_id,
                            CaptureComplete=False, OutputPreset=job.get("CapturePreset"),
                            RenderPasses=render_passes,
                            Defaults=defaults, HiddenEdges=job.get("HiddenEdges", ""),
                            VisibleEdges=job.get("VisibleEdges", ""),
                            Silhouettes=job.get("Silhouettes", ""), CrossHatch=job.get("CrossHatch", ""))
            if object_reflections and "Reflections" not in manifest:
                manifest["Reflections"] = os.path.abspath(ground_catcher["Object reflections"].filepath)
            if object_reflections and ground_catcher.get("Reflection distance"):
                manifest["ReflectionDistance"] = ground_catcher["Reflection distance"]
            # Only publish a cache after every layer and the preview succeeded.
            if stage_samples == target_samples and scene.get("vpga_capture_files"):
                import blender_capture
                blender_capture.finish(scene, job, json.loads(scene["vpga_capture_files"]), manifest)
            with open(os.path.splitext(stage_path)[0] + ".postprocess.json", "w", encoding="utf-8", newline="\r\n") as stream:
                json.dump(manifest, stream, indent=2)
        preview(stage_samples, stage_path)
    if not os.path.isfile(job["ImageFilePath"]):
        raise RuntimeError(f"{engine_id} did not write the requested output image.")
    if job.get("SaveBlendFile", True) and (object_reflections or engine_id == "LUXCORE"):
        # Save the final progressive reflection, not just the first preview.
        progress(96, "Saving final Blender scene...")
        bpy.ops.file.pack_all()
        bpy.ops.wm.save_as_mainfile(filepath=job["BlendFilePath"])
    progress(98, "Render and HDR layers saved; preparing result window...")


def post_box_blur(values, radius):
    import numpy as np
    radius = int(radius)
    if radius <= 0:
        return values.copy()
    width = 2 * radius + 1
    padded = np.pad(values, ((radius, radius), (radius, radius), (0, 0)), mode="edge")
    integral = np.pad(padded, ((1, 0), (1, 0), (0, 0))).cumsum(0).cumsum(1)
    return (integral[width:, width:] - integral[:-width, width:]
            - integral[width:, :-width] + integral[:-width, :-width]) / (width * width)


def post_srgb_to_linear(rgb):
    import numpy as np
    return np.where(rgb <= 0.04045, rgb / 12.92, ((np.maximum(rgb, 0) + 0.055) / 1.055) ** 2.4)


def post_linear_to_srgb(rgb):
    import numpy as np
    return np.where(rgb <= 0.0031308, rgb * 12.92, 1.055 * np.maximum(rgb, 0) ** (1 / 2.4) - 0.055)


def post_grade(pixels, settings):
    import numpy as np
    alpha = pixels[:, :, 3:4]
    rgb = post_linear_to_srgb(np.divide(pixels[:, :, :3], np.maximum(alpha, 1e-8)))
    luminance = rgb @ np.array((0.2126, 0.7152, 0.0722), dtype=np.float32)
    light = np.clip(luminance, 0, 1)[:, :, None]
    dark = 1 - light
    rgb += (settings["Shadows"] * dark ** 2 * light * 0.5
            + settings["Blacks"] * dark ** 4 * 0.12
            + settings["Highlights"] * light ** 2 * 0.25
            + settings["Whites"] * light ** 4 * 0.2)
    rgb = (rgb - 0.5) * (2 ** settings["Contrast"]) + 0.5
    haze = settings["Dehaze"]
    rgb = (rgb - haze * 0.06) / (1 - haze * 0.15)
    gray = (rgb @ np.array((0.2126, 0.7152, 0.0722), dtype=np.float32))[:, :, None]
    chroma = np.clip(rgb.max(2) - rgb.min(2), 0, 1)[:, :, None]
    saturation = np.maximum(0, 1 + settings["Saturation"] + settings["Vibrance"] * (1 - chroma))
    rgb = gray + (rgb - gray) * saturation
    # Detail operations work on premultiplied pixels: transparent black must
    # not create dark outlines around the model or its reflection.
    premult = rgb * alpha
    for key, radius, gain in (("Texture", 1, 0.5), ("Clarity", max(2, min(pixels.shape[:2]) // 80), 0.6),
                              ("Sharpening", 1, 0.8)):
        if abs(settings[key]) > 1e-6:
            blur = post_box_blur(np.concatenate((premult, alpha), axis=2), radius)
            local = blur[:, :, :3] / np.maximum(blur[:, :, 3:4], 1e-8)
            rgb += (rgb - local) * settings[key] * gain
    result = pixels.copy()
    result[:, :, :3] = post_srgb_to_linear(np.maximum(rgb, 0)) * alpha
    return result


def post_alpha_over(background, foreground, strength=1.0):
    result = background.copy()
    result[:, :, :3] = foreground[:, :, :3] * strength + background[:, :, :3] * (1 - foreground[:, :, 3:4] * strength)
    result[:, :, 3:4] = foreground[:, :, 3:4] * strength + background[:, :, 3:4] * (1 - foreground[:, :, 3:4] * strength)
    return result


def post_apply_ambient_occlusion(foreground, ambient_occlusion, settings):
    import numpy as np
    if not settings.get("AmbientOcclusionEnabled", True):
        return foreground
    strength = float(np.clip(np.nan_to_num(
        float(settings.get("AmbientOcclusionStrength", 1.0)), nan=1.0), 0, 3))
    if strength == 0:
        return foreground
    factor = np.clip(np.nan_to_num(ambient_occlusion[:, :, :1],
                                  nan=1.0, posinf=1.0, neginf=0.0), 0, 1)
    result = foreground.copy()
    multiplier = np.clip(1.0 - strength * (1.0 - factor), 0.0, 1.0)
    result[:, :, :3] *= multiplier
    # Do not darken coverage, the backdrop, or the separate ground effects.
    return result


def post_make_background(manifest, settings, foreground, read):
    import numpy as np
    mode = int(settings.get("BackgroundMode", 0))
    if mode == 4:
        background = np.zeros_like(foreground)
    elif mode == 0 and not manifest.get("FlattenedImage"):
        background = read(manifest["Background"])
    elif mode == 1:
        background = read(settings["BackgroundImagePath"])
    else:
        # A flattened LuxCore beauty contains its backdrop too. With Base Render
        # hidden, use white for Original; never redisplay the hidden beauty.
        top = np.clip(settings.get("BackgroundTop", (1, 1, 1)), 0, 1) if mode else np.ones(3)
        bottom = np.clip(settings.get("BackgroundBottom", (0, 0, 0)), 0, 1) if mode == 3 else top
        height, width = foreground.shape[:2]
        fraction = np.linspace(0, 1, height, dtype=np.float32)[:, None, None]
        background = np.ones((height, width, 4), dtype=np.float32)
        background[:, :, :3] = post_srgb_to_linear(bottom * (1 - fraction) + top * fraction)
    background[:, :, 3] = 0 if mode == 4 else 1
    return background


def post_effect_factor_cache_path(manifest, key):
    import hashlib
    source = os.path.abspath(manifest[key])
    stamp = os.stat(source)
    identity = ("oidn-linear-factor-v1", source, stamp.st_size, stamp.st_mtime_ns,
                int(manifest["Width"]), int(manifest["Height"]))
    digest = hashlib.sha256(repr(identity).encode("utf-8")).hexdigest()[:24]
    return os.path.join(os.path.dirname(source), "PostProcessFactors", key + "_" + digest + ".exr")


def post_denoise_effect_factors(manifest, settings, scene, read, make_image):
    # These LuxCore outputs bypass the beauty's OIDN pipeline. Denoise each
    # scalar factor as opaque linear RGB, not alpha (OIDN does not filter alpha).
    # Keep the raw cache untouched, and reuse derived EXRs across slider edits.
    import numpy as np
    import uuid
    enabled = {
        "AmbientOcclusion": settings.get("AmbientOcclusionEnabled", True)
            and float(settings.get("AmbientOcclusionStrength", 1.0)) > 0,
        "Shadows": settings.get("GroundEnabled", True)
            and settings.get("GroundShadowsEnabled", True)
            and float(settings.get("ShadowStrength", 1)) > 0,
    }
    paths, pending = {}, {}
    for key, use in enabled.items():
        if use and manifest.get(key):
            path = post_effect_factor_cache_path(manifest, key)
            paths[manifest[key]] = path
            if not os.path.isfile(path):
                pending[key] = path
    temporary_paths = []
    try:
        if pending:
            configure_oidn_compositor(scene, True)
            if hasattr(scene.render, "compositor_denoise_device"):
                scene.render.compositor_denoise_device = "CPU"
            tree = scene.compositing_node_group
            tree.nodes.clear()
            output = tree.nodes.new("NodeGroupOutput")
            for key, path in pending.items():
                data = read(manifest[key], exact_size=True)
                # Do not clamp stochastic values above one before filtering;
                # otherwise zero-mean sampling noise becomes dark surface grain.
                factor = np.nan_to_num(data[:, :, :1], nan=1.0, posinf=1.0, neginf=0.0)
                data[:, :, :3] = np.maximum(factor, 0)
                data[:, :, 3] = 1
                node = tree.nodes.new("CompositorNodeImage")
                node.image = make_image("Post factor " + key, data)
                denoise = tree.nodes.new("CompositorNodeDenoise")
                tree.links.new(node.outputs["Image"], denoise.inputs["Image"])
                tree.links.new(denoise.outputs["Image"], output.inputs["Image"])
                os.makedirs(os.path.dirname(path), exist_ok=True)
                temporary = path[:-4] + "." + uuid.uuid4().hex + ".exr"
                temporary = add_linear_render_output(scene, tree, denoise.outputs["Image"], temporary,
                                                     "Post filtered " + key)
                temporary_paths.append((temporary, path))
            bpy.ops.render.render()
            for temporary, path in temporary_paths:
                os.replace(temporary, path)
    finally:
        for temporary, _ in temporary_paths:
            if os.path.isfile(temporary):
                os.remove(temporary)

    def read_factor(path, exact_size=False):
        data = read(paths.get(path, path), exact_size=exact_size)
        if path in paths:
            # A color-trained filter can produce tiny channel differences even
            # from monochrome input. These are scalar factors, not tinted light.
            data[:, :, :3] = data[:, :, :1]
        return data

    return read_factor


def post_reflection_fade(reflection, distance, settings):
    import numpy as np
    percent = float(settings.get("ReflectionFadePercent", 20))
    percent = np.clip(percent if np.isfinite(percent) else 20, 1, 100)
    if percent >= 100:
        return reflection
    t = np.clip(np.nan_to_num(distance[:, :, :1], nan=1e6, posinf=1e6, neginf=1e6) / (percent / 100), 0, 1)
    shoulder = 0.15
    slope = 1 / (1 - shoulder)
    remaining = 1 - t
    weight = np.where(t < shoulder, 1 - slope*t*t/(2*shoulder),
                      np.where(remaining < shoulder, slope*remaining*remaining/(2*shoulder),
                               slope*(remaining - shoulder/2)))
    return reflection * weight


def post_compose_flattened_effect_layers(manifest, settings, foreground, read):
    # Composite editable LuxCore factors over its display-encoded beauty.
    import numpy as np
    result = (foreground.copy() if settings.get("BaseRenderEnabled", True)
              else post_make_background(manifest, settings, foreground, read))
    if manifest.get("AmbientOcclusion") and settings.get("AmbientOcclusionEnabled", True):
        result = post_apply_ambient_occlusion(
            result, read(manifest["AmbientOcclusion"], exact_size=True), settings)
    if settings.get("GroundEnabled", True):
        if manifest.get("Shadows") and settings.get("GroundShadowsEnabled", True):
            measured = read(manifest["Shadows"], exact_size=True)[:, :, :3]
            if not manifest.get("GroundLayersInScreenSpace"):
                # The initial LuxCore cache wrote native bottom-up film rows
                # directly into a top-down PNG. New caches are already aligned.
                measured = measured[::-1]
            shadow = np.clip(
                measured @ np.array((0.2126, 0.7152, 0.0722)), 0, 1)[:, :, None]
            shadow_strength = float(np.clip(settings.get("ShadowStrength", 1), 0, 3))
            if manifest.get("GroundMask"):
                ground_mask = np.clip(np.nan_to_num(
                    read(manifest["GroundMask"], exact_size=True)[:, :, :1]), 0, 1)
                # OIDN must not spread a shadow over foreground geometry. The
                # raw factor includes coverage: recover ground-only shadow,
                # adjust strength, then apply fractional edge coverage once.
                straight_shadow = np.clip(
                    1 - (1 - shadow) / np.maximum(ground_mask, 1e-8), 0, 1)
                shadow = 1 - ground_mask * (1 - straight_shadow ** shadow_strength)
            else:
                shadow = shadow ** shadow_strength
            result[:, :, :3] *= shadow
        if (manifest.get("Reflections") and manifest.get("GroundMask")
                and settings.get("GroundReflectionsEnabled", True)):
            reflection = read(manifest["Reflections"], exact_size=True)
            if manifest.get("ReflectionAmbientOcclusion"):
                reflection = post_apply_ambient_occlusion(
                    reflection, read(manifest["ReflectionAmbientOcclusion"], exact_size=True),
                    settings)
            ground_mask = np.clip(np.nan_to_num(
                read(manifest["GroundMask"], exact_size=True)[:, :, :1]), 0, 1)
            # The controller corrects reflected-camera handedness and color
            # order when saving. Its PNG carries straight alpha; premultiply
            # before blurring so transparent RGB cannot create bright halos.
            reflection[:, :, :3] *= np.clip(reflection[:, :, 3:4], 0, 1)
            radius = round(float(np.clip(
                settings.get("ReflectionSoftness", 0), 0, 1))
                * min(result.shape[:2]) * 0.025)
            if manifest.get("ReflectionDistance"):
                reflection = post_reflection_fade(reflection, read(manifest["ReflectionDistance"], exact_size=True), settings)
            reflection = post_box_blur(reflection, radius)
            # Apply beauty-camera ground visibility AFTER blur, to keep even
            # soft reflections behind foreground objects and below the horizon.
            # Mask both premultiplied color and alpha exactly once at edges.
            reflection *= ground_mask
            strength = float(np.clip(settings.get("ReflectionStrength", 1), 0, 1))
            result = post_alpha_over(result, reflection, strength)
    return result


def post_lighting_strengths(settings):
    import numpy as np
    return tuple(float(np.clip(np.nan_to_num(float(settings.get(name + "StrengthPercent", 100)),
        nan=100, posinf=300, neginf=0), 0, 300)) / 100 if settings.get(name + "Enabled", True) else 0.0
        for name in ("Diffuse", "Specular"))


def post_compose_lighting(beauty, diffuse, specular, settings):
    import numpy as np
    amounts = post_lighting_strengths(settings)
    if amounts == (1.0, 1.0):
        return beauty.copy()
    result = beauty.copy()
    remainder = beauty[:, :, :3] - diffuse[:, :, :3] - specular[:, :, :3]
    result[:, :, :3] = np.maximum(remainder + amounts[0] * diffuse[:, :, :3]
                                  + amounts[1] * specular[:, :, :3], 0)
    result[result[:, :, 3] <= 0, :3] = 0
    return result


def post_adjust_lighting(manifest, settings, foreground, scene, read, make_image, directory,
                         interactive_preview=False):
    if (manifest.get("FlattenedImage") or not settings.get("BaseRenderEnabled", True)
            or post_lighting_strengths(settings) == (1.0, 1.0)
            or not all(manifest.get(key) for key in ("LightingRaw", "Diffuse", "Specular"))):
        return foreground
    result = post_compose_lighting(read(manifest["LightingRaw"], exact_size=True),
        read(manifest["Diffuse"], exact_size=True), read(manifest["Specular"], exact_size=True), settings)
    if interactive_preview or not manifest.get("UseDenoising", True):
        return result
    # Filter only the reconstructed RAW sum, with the same guides as the beauty.
    configure_oidn_compositor(scene, True)
    if hasattr(scene.render, "compositor_denoise_device"):
        scene.render.compositor_denoise_device = "CPU"
    tree = scene.compositing_node_group
    tree.nodes.clear()
    output = tree.nodes.new("NodeGroupOutput")
    denoise = tree.nodes.new("CompositorNodeDenoise")
    for key, target in ((None, "Image"), ("LightingNormal", "Normal"), ("LightingAlbedo", "Albedo")):
        if key is not None and not manifest.get(key):
            continue
        data = result if key is None else read(manifest[key], exact_size=True)
        node = tree.nodes.new("CompositorNodeImage")
        node.image = make_image("Lighting " + target, data)
        tree.links.new(node.outputs["Image"], denoise.inputs[target])
    tree.links.new(denoise.outputs["Image"], output.inputs["Image"])
    path = add_linear_render_output(scene, tree, denoise.outputs["Image"],
        os.path.join(directory, "lighting_filtered.exr"), "Filtered Lighting")
    try:
        bpy.ops.render.render()
        return read(path, exact_size=True)
    finally:
        if os.path.isfile(path):
            os.remove(path)


def postprocess_job(job_path):
    import numpy as np
    request = load_job(job_path)
    manifest = load_job(request["ManifestPath"])
    if manifest.get("Version") not in (1, 2):
        raise RuntimeError("This render does not contain a supported post-process cache. Render again.")
    settings = dict(request["Settings"])
    for key in ("AmbientOcclusionEnabled", "AmbientOcclusionStrength"):
        if key in manifest.get("Defaults", {}):
            settings.setdefault(key, manifest["Defaults"][key])
    full_width, full_height = int(manifest["Width"]), int(manifest["Height"])
    preview_scale = float(np.clip(request.get("PreviewScale", 1), 0.05, 1))
    width = max(1, round(full_width * preview_scale))
    height = max(1, round(full_height * preview_scale))
    interactive_preview = preview_scale < 1
    for key in ("Highlights", "Whites", "Shadows", "Blacks", "Contrast", "Temperature", "Tint",
                "Vibrance", "Saturation", "Texture", "Clarity", "Dehaze", "Sharpening"):
        settings[key] = float(np.clip(np.nan_to_num(float(settings.get(key, 0))), -100, 100)) / 100
    exposure = float(np.clip(settings.get("Exposure", 0), -32, 8))
    directory = os.path.dirname(request["ImageFilePath"])
    scene = create_empty_scene()
    scene.render.engine = "CYCLES"
    scene.cycles.device = "CPU"
    scene.cycles.samples = 1
    scene.cycles.use_denoising = False
    scene.render.resolution_x, scene.render.resolution_y = width, height
    scene.render.resolution_percentage = 100
    scene.render.compositor_device = "CPU"
    scene.render.film_transparent = True
    scene.render.dither_intensity = 0
    bpy.ops.object.camera_add()
    scene.camera = bpy.context.object
    owned = []
    display_paths = {}

    def read(path, exact_size=False):
        image = bpy.data.images.load(path, check_existing=False)
        owned.append(image)
        if exact_size and tuple(image.size) != (full_width, full_height):
            raise RuntimeError("A cached post-process layer has the wrong dimensions. Render again.")
        if tuple(image.size) != (width, height):
            scale = max(width / image.size[0], height / image.size[1])
            image.scale(max(width, round(image.size[0] * scale)), max(height, round(image.size[1] * scale)))
        data = np.empty(image.size[1] * image.size[0] * 4, dtype=np.float32)
        image.pixels.foreach_get(data)
        data = data.reshape(image.size[1], image.size[0], 4)
        y, x = (image.size[1] - height) // 2, (image.size[0] - width) // 2
        data = data[y:y + height, x:x + width].copy()
        if not image.is_float:
            data[:, :, :3] = post_srgb_to_linear(data[:, :, :3])
        return data

    def make_image(name, data):
        image = bpy.data.images.new(name, width, height, alpha=True, float_buffer=True)
        owned.append(image)
        image.colorspace_settings.name = "Linear Rec.709"
        image.alpha_mode = "PREMUL"
        image.pixels.foreach_set(np.asarray(data, dtype=np.float32).ravel())
        image.update()
        return image

    def save(data, path, exr=False):
        image = make_image("Post output", data)
        scene.render.image_settings.file_format = "OPEN_EXR" if exr else "PNG"
        scene.render.image_settings.color_mode = "RGBA"
        scene.render.image_settings.color_depth = "32" if exr else "8"
        scene.render.image_settings.exr_codec = "ZIP"
        scene.render.image_settings.color_management = "OVERRIDE"
        scene.render.image_settings.linear_colorspace_settings.name = "Linear Rec.709"
        image.save_render(path, scene=scene)

    try:
        foreground = read(manifest["Foreground"])
        foreground = post_adjust_lighting(manifest, settings, foreground, scene, read, make_image, directory,
                                          interactive_preview)
        flattened_effect_layers = bool(
            manifest.get("FlattenedImage") and manifest.get("FlattenedEffectLayers"))
        if flattened_effect_layers:
            effect_read = (read if interactive_preview else
                           post_denoise_effect_factors(manifest, settings, scene, read, make_image))
            raw = post_compose_flattened_effect_layers(
                manifest, settings, foreground, effect_read)
            raw_background = (foreground.copy() if settings.get("BaseRenderEnabled", True)
                              else post_make_background(manifest, settings, foreground, read))
            background = foreground.copy()
            reflection = np.zeros_like(foreground)
            reflection_strength = 0.0
            background_mode = 0
        else:
            if not settings.get("BaseRenderEnabled", True):
                if (manifest["Version"] >= 2 and manifest.get("AmbientOcclusion")
                        and settings.get("AmbientOcclusionEnabled", True)):
                    # AO-only inspection uses neutral white with the original
                    # foreground coverage, not the material's beauty color.
                    foreground[:, :, :3] = foreground[:, :, 3:4]
                else:
                    foreground[:] = 0
            # Version 1 already has AO baked in. Never multiply those older renders
            # again. Version 2 stores clean radiance plus an optional AO data layer.
            ambient_occlusion = None
            if manifest["Version"] >= 2 and manifest.get("AmbientOcclusion"):
                ambient_occlusion = read(manifest["AmbientOcclusion"], exact_size=True)
                foreground = post_apply_ambient_occlusion(
                    foreground, ambient_occlusion, settings)
            background_mode = int(settings.get("BackgroundMode", 0))
            background = post_make_background(manifest, settings, foreground, read)
            # Contact AO is evaluated on the receiver plane too. Preserve the
            # clean plate for background EXR export, then darken only the plate
            # used behind the transparent model.
            raw_background = background.copy()
            if ambient_occlusion is not None and settings.get("GroundEnabled", True):
                background = post_apply_ambient_occlusion(
                    background, ambient_occlusion, settings)
            reflection = np.zeros_like(foreground)
            shadow = np.ones((height, width, 1), dtype=np.float32)
            reflection_strength = 0.0
            if settings.get("GroundEnabled", True):
                if manifest.get("Shadows") and settings.get("GroundShadowsEnabled", True):
                    measured = read(manifest["Shadows"])[:, :, :3]
                    shadow = np.clip(measured @ np.array((0.2126, 0.7152, 0.0722)), 0, 1)[:, :, None]
                    shadow = shadow ** float(np.clip(settings.get("ShadowStrength", 1), 0, 3))
                if manifest.get("Reflections") and settings.get("GroundReflectionsEnabled", True):
                    reflection = read(manifest["Reflections"])
                    if (manifest["Version"] >= 2
                            and manifest.get("ReflectionAmbientOcclusion")):
                        reflection = post_apply_ambient_occlusion(
                            reflection, read(manifest["ReflectionAmbientOcclusion"], exact_size=True),
                            settings)
                    reflection = reflection[:, ::-1].copy()
                    if manifest.get("ReflectionDistance"):
                        reflection = post_reflection_fade(reflection, read(manifest["ReflectionDistance"], exact_size=True), settings)
                    radius = round(float(np.clip(settings.get("ReflectionSoftness", 0), 0, 1)) * min(width, height) * 0.025)
                    reflection = post_box_blur(reflection, radius)
                    reflection_strength = float(np.clip(settings.get("ReflectionStrength", 1), 0, 1))
            raw_plate = background.copy()
            raw_plate[:, :, :3] *= shadow
            raw = post_alpha_over(post_alpha_over(raw_plate, reflection, reflection_strength), foreground)
        # Native OCIO view transforms remain exact. This is a one-sample empty
        # scene used only to evaluate cached image nodes; no model is retraced.
        configure_color_management(scene, settings.get("ViewTransform", "Agx"), settings.get("AgxLook", "None"))
        scene.view_settings.exposure = exposure
        configure_oidn_compositor(scene, True)
        tree = scene.compositing_node_group
        tree.nodes.clear()
        output = tree.nodes.new("NodeGroupOutput")
        gains = np.array((2 ** (settings["Temperature"] * 0.5), 2 ** (-settings["Tint"] * 0.4),
                          2 ** (-settings["Temperature"] * 0.5)), dtype=np.float32)
        hdr_background = (not flattened_effect_layers and background_mode == 0
                          and manifest.get("HdriBackground"))
        # With an HDRI backdrop, match the render's physical composition: mix
        # scene-linear radiance first, then apply the view to the whole image.
        # Display-color backplates instead stay outside the foreground view.
        layers = ({"composite": raw} if (hdr_background or flattened_effect_layers)
                  else {"foreground": foreground, "reflection": reflection})
        for name, data in layers.items():
            balanced = data.copy()
            balanced[:, :, :3] *= gains
            image_node = tree.nodes.new("CompositorNodeImage")
            image_node.image = make_image("Post " + name, balanced)
            display = add_display_linear_foreground(scene, tree, image_node.outputs["Image"])
            path = os.path.join(directory, name + "_display.exr")
            display_paths[name] = add_linear_render_output(scene, tree, display, path, "Post Display " + name)
            tree.links.new(display, output.inputs["Image"])
        scene.view_settings.view_transform = "Standard"
        scene.view_settings.look = "None"
        scene.view_settings.exposure = 0
        scene.view_settings.gamma = 1
        bpy.ops.render.render()
        if hdr_background or flattened_effect_layers:
            result = post_grade(read(display_paths["composite"]), settings)
        else:
            foreground = post_grade(read(display_paths["foreground"]), settings)
            reflection = post_grade(read(display_paths["reflection"]), settings)
            background[:, :, :3] *= shadow
            result = post_alpha_over(post_alpha_over(background, reflection, reflection_strength), foreground)
        for layer in ("VisibleEdges", "Silhouettes", "CrossHatch", "HiddenEdges"):
            if not settings.get(layer + "Enabled", True) or not manifest.get(layer) or not os.path.isfile(manifest[layer]):
                continue
            hidden_edges = read(manifest[layer], exact_size=True)
            # PNGs carry straight alpha. Composite only after grading so this
            # technical overlay retains its chosen display color and opacity.
            hidden_edges[:, :, :3] *= hidden_edges[:, :, 3:4]
            result = post_alpha_over(result, hidden_edges)
            raw = post_alpha_over(raw, hidden_edges)
        display_rgb = post_linear_to_srgb(result[:, :, :3])
        luminance = np.clip(display_rgb @ np.array((0.2126, 0.7152, 0.0722)), 0, 1)
        statistics = {"Histogram": np.histogram(luminance, bins=256, range=(0, 1))[0].tolist(),
                      "BlackClippingPercent": float((display_rgb.min(2) <= 0.001).mean() * 100),
                      "WhiteClippingPercent": float((display_rgb.max(2) >= 0.999).mean() * 100)}
        with open(request["ImageFilePath"] + ".json", "w", encoding="utf-8", newline="\r\n") as stream:
            json.dump(statistics, stream)
        if manifest.get("TrialWatermark", False):
            sys.path.insert(0, os.path.dirname(request["WatermarkScript"]))
            import trial_watermark
            # bpy image buffers are bottom-up; the portable compositor is top-down.
            result = trial_watermark.apply(result[::-1])[::-1].copy()
            if request.get("ExportPath"):
                raw = trial_watermark.apply(raw[::-1])[::-1].copy()
        save(result, request["ImageFilePath"])
        if settings.get("ShowClipping"):
            result[display_rgb.min(2) <= 0.001, :3] = (0, 0, 1)
            result[display_rgb.max(2) >= 0.999, :3] = (1, 0, 0)
            save(result, request["ImageFilePath"] + ".clipping.png")
        if request.get("ExportPath"):
            save(raw, request["ExportPath"], True)
            if request.get("ExportBackgroundPath"):
                save(raw_background, request["ExportBackgroundPath"], True)
    finally:
        for image in owned:
            bpy.data.images.remove(image)
        for path in display_paths.values():
            try:
                os.remove(path)
            except OSError:
                pass


def send_result(request_id, success, error=""):
    payload = {
        "RequestId": request_id,
        "Success": success,
        "Error": error,
    }
    print("VPGA_RENDER_RESULT:" + json.dumps(payload), flush=True)


def command_loop():
    print("VPGA_RENDER_READY:1", flush=True)
    for command_line in sys.stdin:
        command_line = command_line.strip()
        if not command_line:
            continue

        request_id = ""
        try:
            command = json.loads(command_line)
            request_id = str(command.get("RequestId", ""))
            command_name = command.get("Command", "")
            if command_name == "shutdown":
                send_result(request_id, True)
                return
            if command_name not in {"render", "postprocess"}:
                raise RuntimeError(f"Unknown Blender session command: {command_name}")

            job_path = command.get("JobFilePath", "")
            if not job_path:
                raise RuntimeError("The render command did not include a job file.")
            if command_name == "postprocess":
                postprocess_job(job_path)
            else:
                render_job(job_path)
            send_result(request_id, True)
        except Exception as error:
            traceback.print_exc()
            send_result(request_id, False, str(error))


if __name__ == "__main__":
    command_loop()
""";
    }
}
