/*
 * Holds the JSON-RPC method names as compile-time string constants, grouped by dotted prefix:
 * avatar, shader, pet, overlay, script, event, desktop, file, process, command, permission and
 * audit. A caller passes one of them as the method argument of JsonRpcPipeClient.CallAsync, which
 * copies it unchanged into the request's method field. Each value is therefore the exact wire
 * name, and changing it changes what is sent. Because these are const fields, C# embeds their
 * values in every assembly that uses them, so such an assembly keeps sending the old name until it
 * is rebuilt.
 */
namespace Galmezo.WinAssistant.Contracts;

public static class AssistantMethods
{
    /// <summary>
    /// Names are a noun path followed by a verb, and a two-word final segment is written in
    /// camelCase, as in motion.setMode or scene.getStatus. The string goes out as is, so its case
    /// and dots are part of the name.
    /// </summary>
    public const string AvatarEntitiesList = "avatar.entities.list";
    public const string AvatarEntityCreate = "avatar.entity.create";
    public const string AvatarEntityRemove = "avatar.entity.remove";
    public const string AvatarEntitySelect = "avatar.entity.select";
    public const string AvatarEntityUpdate = "avatar.entity.update";
    public const string AvatarEntityResize = "avatar.entity.resize";
    /// <summary>
    /// Motion calls for a single entity use the avatar.entity.motion prefix and are separate
    /// strings from the overlay.motion names further down, so editing one set leaves the other
    /// unchanged.
    /// </summary>
    public const string AvatarEntityMotionSetMode = "avatar.entity.motion.setMode";
    public const string AvatarEntityMotionPause = "avatar.entity.motion.pause";
    public const string AvatarEntityMotionResume = "avatar.entity.motion.resume";
    /// <summary>
    /// Play and stop form a pair. Overlay-prefixed counterparts appear later as distinct constants
    /// with their own values.
    /// </summary>
    public const string AvatarEntityEffectPlay = "avatar.entity.effect.play";
    public const string AvatarEntityEffectStop = "avatar.entity.effect.stop";
    public const string AvatarEntityStateGet = "avatar.entity.state.get";
    public const string AvatarEntityStateSet = "avatar.entity.state.set";
    /// <summary>
    /// Scene-level calls act on the whole avatar scene, while the avatar.* names below them carry
    /// no entity or scene segment.
    /// </summary>
    public const string AvatarSceneGetStatus = "avatar.scene.getStatus";
    public const string AvatarSceneUpdateSettings = "avatar.scene.updateSettings";
    public const string AvatarGetStatus = "avatar.getStatus";
    public const string AvatarSetProvider = "avatar.setProvider";
    public const string AvatarSetState = "avatar.setState";
    public const string AvatarSetTransitionStyle = "avatar.setTransitionStyle";

    /// <summary>
    /// Spot and transition shaders share the same five verbs in the same order: list, get,
    /// validate, save and delete. Keeping the two blocks parallel makes a missing counterpart easy
    /// to spot.
    /// </summary>
    public const string ShaderSpotList = "shader.spot.list";
    public const string ShaderSpotGet = "shader.spot.get";
    public const string ShaderSpotValidate = "shader.spot.validate";
    public const string ShaderSpotSave = "shader.spot.save";
    public const string ShaderSpotDelete = "shader.spot.delete";
    public const string ShaderTransitionList = "shader.transition.list";
    public const string ShaderTransitionGet = "shader.transition.get";
    public const string ShaderTransitionValidate = "shader.transition.validate";
    public const string ShaderTransitionSave = "shader.transition.save";
    public const string ShaderTransitionDelete = "shader.transition.delete";

    public const string PetList = "pet.list";
    public const string PetSelect = "pet.select";
    public const string PetReload = "pet.reload";

    public const string OverlayShow = "overlay.show";
    public const string OverlayHide = "overlay.hide";
    public const string OverlaySetPose = "overlay.setPose";
    public const string OverlaySetMood = "overlay.setMood";
    public const string OverlaySetSpeechBubble = "overlay.setSpeechBubble";
    public const string OverlaySetPosition = "overlay.setPosition";
    public const string OverlaySetInteractiveZones = "overlay.setInteractiveZones";
    public const string OverlayGetStatus = "overlay.getStatus";
    public const string OverlayMotionSetMode = "overlay.motion.setMode";
    public const string OverlayMotionPause = "overlay.motion.pause";
    public const string OverlayMotionResume = "overlay.motion.resume";
    public const string OverlayMotionGetStatus = "overlay.motion.getStatus";
    public const string OverlaySceneSync = "overlay.scene.sync";
    public const string OverlaySceneGetStatus = "overlay.scene.getStatus";
    /// <summary>
    /// These mirror avatar.entity.effect.play and stop, but under the overlay prefix, so a caller
    /// picks the string that matches the pipe it talks to.
    /// </summary>
    public const string OverlayEntityEffectPlay = "overlay.entity.effect.play";
    public const string OverlayEntityEffectStop = "overlay.entity.effect.stop";
    /// <summary>
    /// These validate names differ from shader.spot.validate and shader.transition.validate above.
    /// Each pair is defined separately.
    /// </summary>
    public const string OverlayShaderSpotValidate = "overlay.shader.spot.validate";
    public const string OverlayShaderTransitionValidate = "overlay.shader.transition.validate";

    public const string ScriptList = "script.list";
    public const string ScriptLoad = "script.load";
    public const string ScriptValidate = "script.validate";
    public const string ScriptStart = "script.start";
    public const string ScriptStop = "script.stop";
    public const string ScriptGetStatus = "script.getStatus";
    public const string ScriptLogTail = "script.log.tail";

    /// <summary>
    /// This is the only name in the event group.
    /// </summary>
    public const string EventPoll = "event.poll";

    public const string DesktopWindowsList = "desktop.windows.list";
    public const string DesktopWindowFocus = "desktop.window.focus";
    public const string DesktopWindowGetGeometry = "desktop.window.getGeometry";
    public const string DesktopWindowFind = "desktop.window.find";
    public const string DesktopCaptureScreen = "desktop.captureScreen";
    public const string DesktopCaptureWindow = "desktop.captureWindow";
    public const string DesktopVisionFindText = "desktop.vision.findText";

    public const string FileRead = "file.read";
    public const string FileSearch = "file.search";
    /// <summary>
    /// The ".request" suffix is part of these three strings, while the plain file.read and
    /// file.search names lack it.
    /// </summary>
    public const string FileWriteRequest = "file.write.request";
    public const string ProcessList = "process.list";
    public const string ProcessKillRequest = "process.kill.request";
    public const string CommandRunRequest = "command.run.request";
    public const string PermissionPending = "permission.pending";
    public const string PermissionResolve = "permission.resolve";
    public const string AuditTail = "audit.tail";
}
