/*
 * Keeps the player's graphics, display, audio and voice preferences in one persistent component
 * and pushes them into the engine. Startup snapshots the engine's live values as Defaults,
 * overlays saved JSON, and swaps in a cloned URP asset so quality edits never touch project
 * assets. The settings UI calls Preview for audio and voice only, Apply to also commit graphics,
 * frame pacing and display, and Restore to roll back. A display change stays pending for fifteen
 * seconds until ConfirmDisplay or RevertDisplay. Update, LateUpdate and scene loads keep
 * re-applying the chosen values to cameras, volumes, vsync and audio that appear or change later.
 */
using Creator;
using Mosaic.Audios.Runtime;
using Mosaic.Feather.Runtime.Abstractions.Dependency;
using Mosaic.Feather.Runtime.DependencyInjection.Abstractions.Attributes;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Provision;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Voice;
namespace Settings{public sealed class PlayerSettingsService:MonoBehaviour,IDependency{const string Key="ProjectS.PlayerSettings.v1";static PlayerSettingsService instance;public static PlayerSettingsService Instance{get{if(!instance)instance=FindFirstObjectByType<PlayerSettingsService>();if(!instance)instance=new GameObject("Player Settings").AddComponent<PlayerSettingsService>();return instance;}}[Provide]PlayerSettingsService Provide()=>this;
/// <summary>
/// DisplaySeconds counts down to the revert deadline and never goes below zero. HasAmbientOcclusion
/// and ApplyGraphics both find the ambient occlusion feature by a type-name substring on the cloned
/// renderers. appliedGraphics is the baseline RenderingChanged compares against, and appliedVSync
/// and appliedFrameLimit are what LateUpdate re-enforces.
/// </summary>
public PlayerPreferences Current{get;private set;}public PlayerPreferences Defaults{get;private set;}public bool DisplayPending{get;private set;}public float DisplaySeconds=>Mathf.Max(0,deadline-Time.realtimeSinceStartup);public bool HasAmbientOcclusion=>renderers.Any(r=>r&&r.rendererFeatures.Any(f=>f&&f.GetType().Name.Contains("AmbientOcclusion")));public event Action DisplayResolved;readonly List<ScriptableRendererData>renderers=new();readonly Dictionary<Volume,VolumeProfile>profiles=new();PlayerPreferences beforeDisplay,appliedGraphics;float deadline,nextGraphicsScan;int appliedVSync,appliedFrameLimit;UniversalRenderPipelineAsset originalPipeline,runtimePipeline;RenderPipelineAsset originalQuality;bool graphicsApplied,ready,graphicsConfigured,displayConfigured;VoiceService voiceService;object audioIdentity;bool focused=true;
/// <summary>
/// Runs before any scene loads, so a reference left from an earlier play session cannot satisfy the
/// Instance getter.
/// </summary>
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]static void ResetStatics(){instance=null;}
void Awake()
{
    using(StartupTiming.Measure("settings-and-pipeline")){
// A second instance removes only its own component and leaves its GameObject in place. The
// original pipeline assets are kept so OnDestroy can put them back.
if(instance&&instance!=this){Destroy(this);return;}instance=this;DontDestroyOnLoad(gameObject);originalPipeline=GraphicsSettings.defaultRenderPipeline as UniversalRenderPipelineAsset;originalQuality=QualitySettings.renderPipeline;var source=GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
Defaults=new PlayerPreferences{width=Screen.width,height=Screen.height,refresh=(int)Math.Round(Screen.currentResolution.refreshRateRatio.value),windowMode=(int)Screen.fullScreenMode,vsync=QualitySettings.vSyncCount,frameLimit=Application.targetFrameRate,textures=QualitySettings.globalTextureMipmapLimit,anisotropic=(int)QualitySettings.anisotropicFiltering,lod=QualitySettings.lodBias};
// These fields are filled only when the active pipeline is URP; otherwise they keep
// PlayerPreferences' own initial values.
if(source){Defaults.renderScale=source.renderScale;Defaults.msaa=source.msaaSampleCount;Defaults.shadowDistance=source.shadowDistance;Defaults.shadows=source.supportsMainLightShadows;Defaults.softShadows=source.supportsSoftShadows;Defaults.shadowResolution=source.mainLightShadowmapResolution;}
Current=Defaults.Copy();
// The saved JSON overwrites a copy of Defaults, so any field absent from it keeps the engine
// value. Malformed JSON's ArgumentException is ignored. Without a saved blob, voice settings come
// from separate per-setting keys, with gain falling back to 1 and sensitivity to -45.
if(PlayerPrefs.HasKey(Key)){try{JsonUtility.FromJsonOverwrite(PlayerPrefs.GetString(Key),Current);}catch(ArgumentException){}}
else{Current.micMuted=PlayerPrefs.GetInt("ProjectS.Voice.Muted",0)!=0;Current.deafened=PlayerPrefs.GetInt("ProjectS.Voice.Deafened",0)!=0;Current.transmission=PlayerPrefs.GetInt("ProjectS.Voice.Transmission",0);Current.microphone=PlayerPrefs.GetString("ProjectS.Voice.InputDevice","");Current.gain=PlayerPrefs.GetFloat("ProjectS.Voice.InputGain",1);Current.sensitivity=PlayerPrefs.GetFloat("ProjectS.Voice.SensitivityDb",-45);}
// Clamp runs before anything is applied, so out-of-range saved values never reach the engine.
Current.Clamp();appliedVSync=Current.vsync;appliedFrameLimit=Current.frameLimit;appliedGraphics=Current.Copy();graphicsConfigured=Current.graphicsConfigured;displayConfigured=Current.displayConfigured;
if(source){
// The renderer list is private on the URP asset, so it is read and written by reflection. The
// clones keep the project's renderer assets unmodified.
runtimePipeline=Instantiate(source);runtimePipeline.name=source.name+" (Player settings)";var field=typeof(UniversalRenderPipelineAsset).GetField("m_RendererDataList",BindingFlags.Instance|BindingFlags.NonPublic);var data=field?.GetValue(source)as ScriptableRendererData[];
if(data!=null){
// Null entries stay null, so the clone array keeps the same indices as the source list.
var clones=data.Select(r=>r?Instantiate(r):null).ToArray();
// Each cloned renderer gets copies of its features, so toggling ambient occlusion acts on copies.
// The renderers list holds the clones for later toggling and destruction.
foreach(var item in clones){if(!item)continue;var copy=item.rendererFeatures.Select(f=>f?Instantiate(f):null).ToArray();item.rendererFeatures.Clear();item.rendererFeatures.AddRange(copy);renderers.Add(item);}field.SetValue(runtimePipeline,clones);}
// Both slots point at the clone, so it is used whether or not the quality level overrides the
// default pipeline.
GraphicsSettings.defaultRenderPipeline=runtimePipeline;QualitySettings.renderPipeline=runtimePipeline;}
// Only settings the player has committed before are re-applied. With vsync 1 the frame target
// becomes -1; with vsync 0 and a limit of 144 it becomes 144. ready is set last, so LateUpdate
// leaves the listener volume alone until loading finishes.
SceneManager.sceneLoaded+=OnScene;if(graphicsConfigured)ApplyGraphics();if(displayConfigured){QualitySettings.vSyncCount=Current.vsync;Application.targetFrameRate=Current.vsync>0?-1:Current.frameLimit;ApplyDisplay(Current);}ready=true;
    }
}void OnScene(Scene scene,LoadSceneMode mode){if(graphicsApplied)ApplyGraphics();}
/// <summary>
/// The voice service is looked up every frame until found. Audio is re-applied whenever
/// AudioSystem.Service becomes a different object. A display revert failure is logged and posted,
/// not thrown. Cameras and volumes are rescanned once per unscaled second, so objects created later
/// pick up the settings.
/// </summary>
void Update(){if(!voiceService){voiceService=FindFirstObjectByType<VoiceService>();if(voiceService)ApplyVoice();}if(AudioSystem.Service!=null&&!ReferenceEquals(audioIdentity,AudioSystem.Service)){audioIdentity=AudioSystem.Service;ApplyAudio();}if(DisplayPending&&Time.realtimeSinceStartup>=deadline){try{RevertDisplay();}catch(Exception exception){Debug.LogException(exception,this);DwarfInn.HudMessageLog.Post("Display restoration failed: "+exception.Message);}}if(graphicsApplied&&Time.unscaledTime>=nextGraphicsScan){nextGraphicsScan=Time.unscaledTime+1f;ApplyCamerasAndVolumes();}}
/// <summary>
/// Until a display change is committed, vsync and the frame limit are copied into both Current and
/// Defaults, and resolution into Current. Until graphics are applied, post-processing is read from
/// the main camera only in gameplay scenes, and effects from the first global volume. Voice state
/// is read last and skipped when no voice service exists.
/// </summary>
public void CaptureVoice(){if(!displayConfigured){Current.vsync=Defaults.vsync=QualitySettings.vSyncCount;Current.frameLimit=Defaults.frameLimit=Application.targetFrameRate;Current.width=Screen.width;Current.height=Screen.height;Current.refresh=(int)Math.Round(Screen.currentResolution.refreshRateRatio.value);Current.windowMode=(int)Screen.fullScreenMode;}if(!graphicsApplied){var camera=Camera.main;if(camera){var scene=camera.gameObject.scene;if(PrototypeScenes.IsGameplay(scene.name)&&camera.TryGetComponent<UniversalAdditionalCameraData>(out var data))Current.post=Defaults.post=data.renderPostProcessing;}var volume=FindObjectsByType<Volume>(FindObjectsSortMode.None).FirstOrDefault(v=>v.isGlobal&&v.sharedProfile);if(volume){var profile=volume.HasInstantiatedProfile()?volume.profile:volume.sharedProfile;if(profile.TryGet<Bloom>(out var bloom))Current.bloom=Defaults.bloom=bloom.active;if(profile.TryGet<MotionBlur>(out var motion))Current.motionBlur=Defaults.motionBlur=motion.active;if(profile.TryGet<FilmGrain>(out var grain))Current.grain=Defaults.grain=grain.active;}}if(!graphicsApplied)appliedGraphics=Current.Copy();if(!voiceService)voiceService=FindFirstObjectByType<VoiceService>();if(!voiceService)return;Current.micMuted=voiceService.IsMuted;Current.deafened=voiceService.IsDeafened;Current.gain=voiceService.InputGain;Current.sensitivity=voiceService.SensitivityDb;Current.microphone=voiceService.SelectedInputDevice;Current.transmission=(int)voiceService.TransmissionMode;}
/// <summary>
/// The incoming configured flags are ignored in favour of the service's own. Only audio and voice
/// take effect here.
/// </summary>
public void Preview(PlayerPreferences value){Current=value.Copy();Current.graphicsConfigured=graphicsConfigured;Current.displayConfigured=displayConfigured;Current.Clamp();ApplyAudio();ApplyVoice();}
/// <summary>
/// PreviewingSettings stays true until Save clears it. An empty microphone name selects the first
/// listed input device.
/// </summary>
void ApplyVoice(){if(!voiceService)return;voiceService.PreviewingSettings=true;voiceService.SetMuted(Current.micMuted);voiceService.SetDeafened(Current.deafened);voiceService.TransmissionMode=(VoiceTransmissionMode)Current.transmission;voiceService.SetInputGain(Current.gain);voiceService.SetSensitivityDb(Current.sensitivity);voiceService.SelectInputDevice(string.IsNullOrEmpty(Current.microphone)?voiceService.InputDevices.FirstOrDefault():Current.microphone);}
public void Apply(PlayerPreferences value){
// The snapshot uses the live screen, not Current, so a change is detected against what is actually
// shown.
var before=Current.Copy();before.width=Screen.width;before.height=Screen.height;before.windowMode=(int)Screen.fullScreenMode;before.refresh=(int)Math.Round(Screen.currentResolution.refreshRateRatio.value);
Preview(value);
// Read before ApplyGraphics, which writes the engine's vsync and frame rate itself.
bool frameChanged=Current.vsync!=QualitySettings.vSyncCount||Current.frameLimit!=Application.targetFrameRate;
// ApplyGraphics also writes vsync and the frame target, which is why frameChanged is computed
// first.
if(RenderingChanged(appliedGraphics,Current)){graphicsConfigured=Current.graphicsConfigured=true;ApplyGraphics();}
if(frameChanged){appliedVSync=Current.vsync;appliedFrameLimit=Current.frameLimit;displayConfigured=Current.displayConfigured=true;QualitySettings.vSyncCount=Current.vsync;Application.targetFrameRate=Current.vsync>0?-1:Current.frameLimit;}
// A resolution change starts a 15-second window. Saving waits for ConfirmDisplay or RevertDisplay;
// every other path saves at once.
if(DisplayChanged(before,Current)){displayConfigured=Current.displayConfigured=true;beforeDisplay=before;DisplayPending=true;deadline=Time.realtimeSinceStartup+15;ApplyDisplay(Current);}else Save();
}
/// <summary>
/// A null on either side counts as changed. Floats are compared exactly, and vsync, display and
/// audio fields are left out.
/// </summary>
public static bool RenderingChanged(PlayerPreferences a,PlayerPreferences b)=>a==null||b==null||a.textures!=b.textures||a.anisotropic!=b.anisotropic||a.msaa!=b.msaa||a.shadowResolution!=b.shadowResolution||a.renderScale!=b.renderScale||a.shadowDistance!=b.shadowDistance||a.lod!=b.lod||a.shadows!=b.shadows||a.softShadows!=b.softShadows||a.ao!=b.ao||a.post!=b.post||a.bloom!=b.bloom||a.motionBlur!=b.motionBlur||a.grain!=b.grain;
public static bool DisplayChanged(PlayerPreferences a,PlayerPreferences b)=>a.width!=b.width||a.height!=b.height||a.refresh!=b.refresh||a.windowMode!=b.windowMode;
public const string TutorialCompletedKey="ProjectS.DwarfInn.TutorialCompleted.v1";
/// <summary>
/// CompleteNoteTutorialOnce always passes 1023, so only the stored flag decides.
/// </summary>
public static bool ShouldCompleteTutorial(bool previouslyCompleted,int mask)=>!previouslyCompleted&&mask==1023;
/// <summary>
/// The flag is written before Save, so later calls return early.
/// </summary>
public void CompleteNoteTutorialOnce(){if(!ShouldCompleteTutorial(PlayerPrefs.GetInt(TutorialCompletedKey,0)!=0,1023))return;PlayerPrefs.SetInt(TutorialCompletedKey,1);Current.markTutorialNotes=false;if(OptionsView.Active)OptionsView.Active.TutorialAutomaticallyCompleted();Save();}
public void ConfirmDisplay(){DisplayPending=false;Save();DisplayResolved?.Invoke();}
public void RevertDisplay(){
if(!DisplayPending)return;
// Only resolution, refresh and window mode roll back; other edits in Current are kept and saved.
Current.width=beforeDisplay.width;Current.height=beforeDisplay.height;Current.refresh=beforeDisplay.refresh;Current.windowMode=beforeDisplay.windowMode;
// If ApplyDisplay throws, the finally still clears DisplayPending, so Update stops retrying. The
// exception then skips Save and the event and reaches Update's handler.
try{ApplyDisplay(Current);}finally{DisplayPending=false;}Save();DisplayResolved?.Invoke();
}
/// <summary>
/// Unlike Preview, this adopts the configured flags carried by value.
/// </summary>
public void Restore(PlayerPreferences value){
if(DisplayPending)RevertDisplay();
graphicsConfigured=value.graphicsConfigured;displayConfigured=value.displayConfigured;Preview(value);
// Setting graphicsApplied from the flag stops the per-second rescans and scene reloads when
// graphics were never configured. Vsync and the frame target are always written.
if(RenderingChanged(appliedGraphics,Current))ApplyGraphics();graphicsApplied=graphicsConfigured;QualitySettings.vSyncCount=Current.vsync;Application.targetFrameRate=Current.vsync>0?-1:Current.frameLimit;appliedVSync=Current.vsync;appliedFrameLimit=Current.frameLimit;Save();
}
/// <summary>
/// Zero or negative sizes are skipped. Refresh is sent as a whole-number ratio of at least 1, so a
/// refresh of 0 becomes 1/1.
/// </summary>
void Save(){PlayerPrefs.SetString(Key,JsonUtility.ToJson(Current));PlayerPrefs.Save();if(voiceService){voiceService.PreviewingSettings=false;voiceService.SavePreferences();}}void ApplyDisplay(PlayerPreferences p){if(p.width<=0||p.height<=0)return;var rate=new RefreshRate{numerator=(uint)Mathf.Max(1,p.refresh),denominator=1};Screen.SetResolution(p.width,p.height,(FullScreenMode)p.windowMode,rate);}
/// <summary>
/// Preset 4 only records the choice; other presets must be 0 to 3 to index the tables. Preset 1
/// gives render scale 0.85, MSAA 2, 1024 shadow resolution, 35 shadow distance, shadows on and soft
/// shadows off.
/// </summary>
public static void SetPreset(PlayerPreferences p,int preset){p.preset=preset;if(preset==4)return;p.renderScale=new[]{.70f,.85f,1,1}[preset];p.msaa=new[]{0,2,4,8}[preset];p.textures=new[]{2,1,0,0}[preset];p.anisotropic=preset<2?1:2;p.shadows=preset>0;p.softShadows=preset>1;p.shadowResolution=new[]{512,1024,2048,4096}[preset];p.shadowDistance=new[]{20f,35,60,100}[preset];p.lod=new[]{.5f,.8f,1.2f,2}[preset];p.ao=preset>0;p.post=true;p.bloom=preset>0;p.motionBlur=false;p.grain=false;}
/// <summary>
/// These toggles have no public setter, so they are written by reflection, and a missing one
/// throws. Each call also refreshes the aggregate shadow flag from Current.shadows.
/// </summary>
void SetPipelineField(string name,bool value){var field=typeof(UniversalRenderPipelineAsset).GetField(name,BindingFlags.Instance|BindingFlags.NonPublic);if(field==null)throw new InvalidOperationException("URP setting missing: "+name);field.SetValue(runtimePipeline,value);typeof(UniversalRenderPipelineAsset).GetField("m_AnyShadowsSupported",BindingFlags.Instance|BindingFlags.NonPublic)?.SetValue(runtimePipeline,Current.shadows);}
/// <summary>
/// appliedGraphics becomes the new baseline, so re-applying identical values is later seen as no
/// change.
/// </summary>
void ApplyGraphics(){graphicsApplied=true;appliedGraphics=Current.Copy();QualitySettings.vSyncCount=Current.vsync;Application.targetFrameRate=Current.vsync>0?-1:Current.frameLimit;QualitySettings.globalTextureMipmapLimit=Current.textures;QualitySettings.anisotropicFiltering=(AnisotropicFiltering)Current.anisotropic;QualitySettings.lodBias=Current.lod;
if(runtimePipeline){runtimePipeline.renderScale=Current.renderScale;runtimePipeline.msaaSampleCount=Current.msaa;runtimePipeline.shadowDistance=Current.shadowDistance;SetPipelineField("m_MainLightShadowsSupported",Current.shadows);SetPipelineField("m_AdditionalLightShadowsSupported",Current.shadows);SetPipelineField("m_SoftShadowsSupported",Current.softShadows);runtimePipeline.mainLightShadowmapResolution=Current.shadowResolution;runtimePipeline.additionalLightsShadowmapResolution=Current.shadowResolution;}
foreach(var data in renderers.Where(r=>r))foreach(var feature in data.rendererFeatures)if(feature&&feature.GetType().Name.Contains("AmbientOcclusion"))feature.SetActive(Current.ao);
ApplyCamerasAndVolumes();
}
/// <summary>
/// Every camera's data is updated, and MSAA is allowed only when the sample count is above zero.
/// </summary>
void ApplyCamerasAndVolumes(){foreach(var data in FindObjectsByType<UniversalAdditionalCameraData>(FindObjectsSortMode.None)){data.renderPostProcessing=Current.post;if(data.TryGetComponent<Camera>(out var camera))camera.allowMSAA=Current.msaa>0;}
// Keys are copied first, because entries are removed during the loop; clones of destroyed volumes
// are destroyed too.
foreach(var source in profiles.Keys.ToArray())if(!source){DestroyProfile(profiles[source]);profiles.Remove(source);}
// Each volume gets one cached profile built from copied components and assigned as its profile, so
// toggles never edit shared assets. A destroyed cached clone is rebuilt on the next scan.
foreach(var source in FindObjectsByType<Volume>(FindObjectsSortMode.None)){if(!source.sharedProfile)continue;if(profiles.TryGetValue(source,out var cached)&&!cached)profiles.Remove(source);if(!profiles.TryGetValue(source,out var profile)){profile=ScriptableObject.CreateInstance<VolumeProfile>();var components=source.HasInstantiatedProfile()?source.profile.components:source.sharedProfile.components;foreach(var component in components)if(component)profile.components.Add(Instantiate(component));profiles.Add(source,profile);source.profile=profile;}if(profile.TryGet<Bloom>(out var bloom))bloom.active=Current.bloom;if(profile.TryGet<MotionBlur>(out var motion))motion.active=Current.motionBlur;if(profile.TryGet<FilmGrain>(out var grain))grain.active=Current.grain;}}
/// <summary>
/// Nothing happens until the audio service, master and channel handler all exist. Music, Ambience
/// and UI are created when missing, with pools of 8 growing to 32; SFX is only set if something
/// else created it.
/// </summary>
public void ApplyAudio(){if(AudioSystem.Service==null||AudioSystem.Service.Master==null||AudioSystem.Service.Master.ChannelHandler==null)return;Mosaic.Audios.Runtime.Core.Channels.Abstractions.IAudioChannel channel;foreach(var key in new[]{"Music","Ambience","UI"})if(!AudioSystem.Service.Master.ChannelHandler.TryGetChannel(key,out channel))AudioSystem.Service.AddChannel(new Mosaic.Audios.Runtime.Core.Channels.AudioChannel(new Mosaic.Audios.Runtime.Core.Channels.Abstractions.AudioChannelData{Key=key,PoolingData=new Mosaic.Audios.Runtime.Core.Channels.Abstractions.AudioEmitterPoolingData{DefaultCapacity=8,MaxPoolSize=32}}));AudioSystem.Service.Master.Volume=Current.master;foreach(var value in new[]{("Music",Current.music),("SFX",Current.sfx),("Ambience",Current.ambience),("UI",Current.ui)})if(AudioSystem.Service.Master.ChannelHandler.TryGetChannel(value.Item1,out channel))channel.Volume=value.Item2;}
/// <summary>
/// LateUpdate re-asserts the committed vsync and frame target every frame once display is
/// configured, overriding other writers. Only the live singleton's OnDestroy restores the original
/// pipelines, detaches and destroys the cloned profiles, renderers and features, and resets the
/// listener volume.
/// </summary>
static void DestroyProfile(VolumeProfile profile){if(!profile)return;foreach(var component in profile.components)if(component)Destroy(component);Destroy(profile);}void OnApplicationFocus(bool value){focused=value;AudioListener.volume=Current.muteUnfocused&&!focused?0:1;}void LateUpdate(){if(displayConfigured){QualitySettings.vSyncCount=appliedVSync;Application.targetFrameRate=appliedVSync>0?-1:appliedFrameLimit;}if(ready)AudioListener.volume=Current.muteUnfocused&&!focused?0:1;}void OnDestroy(){if(instance!=this)return;SceneManager.sceneLoaded-=OnScene;GraphicsSettings.defaultRenderPipeline=originalPipeline;QualitySettings.renderPipeline=originalQuality;foreach(var item in profiles){if(item.Key)item.Key.profile=null;DestroyProfile(item.Value);}foreach(var r in renderers){if(!r)continue;foreach(var f in r.rendererFeatures)if(f)Destroy(f);Destroy(r);}if(runtimePipeline)Destroy(runtimePipeline);instance=null;AudioListener.volume=1;}}}
