/*
 * Skins for the Glider character are added to a Unity game through a BepInEx plugin. Awake builds
 * a shared runtime, applies every Harmony patch in the assembly and hooks skin registration into
 * the game's upgrade registration callback. The Native*Access helpers reach non-public game fields
 * and properties through reflection, and their validation methods throw when a lookup failed. The
 * Harmony prefixes and postfixes pass skin changes, menu previews, death parts, wingsuit events
 * and upgrade lookups to the runtime's appearance controller, inventory and skin list, and to the
 * Porcelain Mask; where they use null-conditional access, the call does nothing while the runtime
 * or mask is absent. WeaponVisibility hides the weapon in third person and remembers each
 * renderer's prior state so it can be put back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Pigeon.Movement;
using Animancer;

namespace MikuGlider {
/// <summary>
/// Visible starts true, so no renderer is touched until Toggle has been called once and Update then
/// runs in third person.
/// </summary>
internal sealed class WeaponVisibility {
    internal bool Visible { get; private set; } = true;
    /// <summary>
    /// Maps each renderer this class has forced off to the forceRenderingOff value it had before,
    /// so Restore can put back the exact prior value. current is rebuilt on every Update, while
    /// children and released are scratch lists cleared before each use.
    /// </summary>
    private readonly Dictionary<Renderer,bool> previous = new Dictionary<Renderer,bool>();
    private readonly HashSet<Renderer> current = new HashSet<Renderer>();
    private readonly List<Renderer> children = new List<Renderer>();
    private readonly List<Renderer> released = new List<Renderer>();
    /// <summary>
    /// Showing the weapon again restores the renderers at once. Hiding it takes effect only on the
    /// next Update call made in third person.
    /// </summary>
    internal void Toggle(){
        Visible=!Visible;
        if(Visible)Restore();
    }
    internal void Update(Player player,bool thirdPerson){
        // First person, a visible weapon or a missing player all restore every hidden renderer, so
        // the weapon does not stay hidden after leaving third person.
        if(!thirdPerson||Visible||player==null){Restore();return;}
        current.Clear();
        Gun weapon=player.SelectedGear as Gun;
        // Renderers come from the gun model, the gun's skin renderers and the animator's weapon
        // and magazine roots. Because current is a set, a renderer found under several roots is
        // counted once.
        Collect(weapon==null?null:weapon.GunModel);
        if(weapon!=null&&weapon.SkinRenderers!=null)
            foreach(var renderer in weapon.SkinRenderers)if(renderer!=null)current.Add(renderer);
        if(player.Animator!=null){
            Collect(player.Animator.WeaponRoot);
            Collect(player.Animator.MagRoot);
            Collect(player.Animator.Mag1Root);
        }
        released.Clear();
        // Renderers hidden earlier but no longer collected, for example after switching gear, get
        // their saved flag back. Destroyed Unity objects compare equal to null and are only
        // dropped. Removal happens in a second loop because the dictionary cannot change while it
        // is enumerated.
        foreach(var pair in previous)if(pair.Key==null||!current.Contains(pair.Key)){
            if(pair.Key!=null)pair.Key.forceRenderingOff=pair.Value;
            released.Add(pair.Key);
        }
        foreach(var renderer in released)previous.Remove(renderer);
        foreach(var renderer in current){
            // The original flag is saved only the first time a renderer is hidden. Saving it again
            // would record the true value set here, and Restore would then leave the renderer
            // hidden.
            if(!previous.ContainsKey(renderer))previous.Add(renderer,renderer.forceRenderingOff);
            renderer.forceRenderingOff=true;
        }
    }
    /// <summary>
    /// Passing true includes inactive children, so renderers on disabled parts are hidden as well.
    /// </summary>
    private void Collect(Transform root){if(root==null)return;children.Clear();root.GetComponentsInChildren(true,children);foreach(var renderer in children)if(renderer!=null)current.Add(renderer);}
    internal void Restore(){
        foreach(var pair in previous)if(pair.Key!=null)pair.Key.forceRenderingOff=pair.Value;
        previous.Clear();current.Clear();children.Clear();released.Clear();
    }
}
/// <summary>
/// Binds a single boolean in the Audio section, defaulting to true. The property reads the entry's
/// current value on each access.
/// </summary>
sealed class AudioSettings {
    readonly ConfigEntry<bool> dalekMissionIntro;
    internal bool DalekMissionIntroEnabled=>dalekMissionIntro.Value;
    internal AudioSettings(ConfigFile config){
        dalekMissionIntro=config.Bind("Audio","EnableDalekMissionIntro",true,
            "Play Dalek Exterminate with a 50% chance when the first main mission objective shows KILL. Local playback through the game's Wwise audio engine. Set false to disable.");
    }
}
/// <summary>
/// Two key bindings default to J for perspective and K for weapon, and None disables either one.
/// </summary>
sealed class HotkeySettings {
    readonly ConfigEntry<Key> perspective,weapon;
    internal HotkeySettings(ConfigFile config){
        perspective=config.Bind("Hotkeys","CyclePerspective",Key.J,
            "Cycle first person, free orbit and shoulder camera. Set None to disable.");
        weapon=config.Bind("Hotkeys","ToggleWeapon",Key.K,
            "Show or hide the weapon in third person only. Set None to disable. Use a different key from CyclePerspective.");
    }
    internal bool PerspectivePressed=>Pressed(perspective.Value);
    /// <summary>
    /// When both keys are bound to the same value this always returns false, so one press only
    /// cycles the perspective.
    /// </summary>
    internal bool WeaponPressed=>weapon.Value!=perspective.Value&&Pressed(weapon.Value);
    static bool Pressed(Key key){
        // Enum.IsDefined keeps an out-of-range config value from being used as a keyboard index.
        // Keyboard.current is null when no keyboard is present.
        return key!=Key.None&&Enum.IsDefined(typeof(Key),key)&&Keyboard.current!=null&&Keyboard.current[key].wasPressedThisFrame;
    }
}
static class GliderEquipment {
    /// <summary>
    /// Returns the first Wingsuit among the player's gear. Returns null when the player or its gear
    /// is null, or when no gear item is a Wingsuit.
    /// </summary>
    internal static Wingsuit FindWingsuit(Player player){
        if(player?.Gear==null)return null;
        foreach(var gear in player.Gear)if(gear is Wingsuit wingsuit)return wingsuit;
        return null;
    }
}
sealed class GliderRenderers {
    internal SkinnedMeshRenderer Body{get;}
    internal SkinnedMeshRenderer LeftArm{get;}
    internal SkinnedMeshRenderer RightArm{get;}
    GliderRenderers(SkinnedMeshRenderer body,SkinnedMeshRenderer leftArm,SkinnedMeshRenderer rightArm)
        {Body=body;LeftArm=leftArm;RightArm=rightArm;}
    /// <summary>
    /// The body renderer is the first third-person skin renderer, and the arms are children 1 and 2
    /// of the first-person model. Any mismatch throws instead of returning a partial set.
    /// </summary>
    internal static GliderRenderers Read(Character character){
        var rig=character.ThirdPersonModel.GetComponent<ThirdPersonRig>();
        var hands=character.FirstPersonModel.transform;
        if(rig==null||rig.SkinRenderers==null||rig.SkinRenderers.Length==0||hands.childCount<3)
            throw new InvalidOperationException("Glider renderer layout changed.");
        var body=rig.SkinRenderers[0] as SkinnedMeshRenderer;
        var leftArm=hands.GetChild(1).GetComponent<SkinnedMeshRenderer>();
        var rightArm=hands.GetChild(2).GetComponent<SkinnedMeshRenderer>();
        if(body==null||leftArm==null||rightArm==null)
            throw new InvalidOperationException("Glider body or arm renderers are missing.");
        // Pins the material layout: the main renderer index must be 1, the light index 0, and the
        // body must have exactly two shared materials.
        if(rig.MainRendererIndex!=1||rig.LightRendererIndex!=0||body.sharedMaterials.Length!=2)
            throw new InvalidOperationException("Glider material layout changed; expected face slot 0 and body slot 1.");
        return new GliderRenderers(body,leftArm,rightArm);
    }
}
/// <summary>
/// Private PlayerLook fields are resolved once, when the type is first used. FindField returns null
/// rather than throwing, so ValidateLayout must succeed before the accessors are used, or a null
/// FieldInfo throws NullReferenceException.
/// </summary>
static class NativeCameraAccess {
    const BindingFlags Flags=BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Static;
    static readonly FieldInfo GlobalRotation=FindField("globalRotation");
    static readonly FieldInfo AddedPosition=FindField("addPosition");
    static readonly FieldInfo OrbitDistance=FindField("orbitDistance");
    static readonly FieldInfo MinimumDistance=FindField("minOrbitDistance");
    static readonly FieldInfo MaximumDistance=FindField("maxOrbitDistance");
    static readonly FieldInfo MinimumHeight=FindField("minYPosition");
    static readonly FieldInfo ObstructionMask=FindField("thirdPersonObstructionMask");
    static readonly FieldInfo Aiming=FindField("isAiming");
    static FieldInfo FindField(string name)=>typeof(PlayerLook).GetField(name,Flags);
    internal static void ValidateLayout(){
        if(GlobalRotation==null||AddedPosition==null||OrbitDistance==null||MinimumDistance==null||
            MaximumDistance==null||MinimumHeight==null||ObstructionMask==null||Aiming==null)
            throw new MissingMemberException("The native third-person camera layout changed.");
    }
    /// <summary>
    /// The casts unbox the reflected values, so a field whose type has changed throws
    /// InvalidCastException.
    /// </summary>
    internal static Quaternion GetGlobalRotation(PlayerLook look)=>(Quaternion)GlobalRotation.GetValue(look);
    internal static void SetGlobalRotation(PlayerLook look,Quaternion rotation)=>GlobalRotation.SetValue(look,rotation);
    internal static Vector2 GetDistanceBounds(PlayerLook look)=>new Vector2(
        (float)MinimumDistance.GetValue(look),(float)MaximumDistance.GetValue(look));
    internal static float GetOrbitDistance(PlayerLook look)=>(float)OrbitDistance.GetValue(look);
    internal static void SetOrbitDistance(PlayerLook look,float distance)=>OrbitDistance.SetValue(look,distance);
    /// <summary>
    /// Returns zero while any Y rotation lock is held. While aiming, the value is scaled: a delta.x
    /// of 4 with a multiplier of 0.5 gives 2.
    /// </summary>
    internal static float ReadHorizontalInput(PlayerLook look){
        if(look.RotationLocksY>0)return 0f;
        var delta=look.GetMouseDelta();
        float multiplier=(bool)Aiming.GetValue(look)?look.AimSensitivityMultiplier:1f;
        return delta.x*multiplier;
    }
    /// <summary>
    /// The pivot is the base position plus the added offset. Its height is raised to at least the
    /// minimum and then lowered by 0.5: y 0.2 with a minimum of 1 becomes 0.5. The result is
    /// converted from the parent's local space to world space, which requires the look transform to
    /// have a parent.
    /// </summary>
    internal static Vector3 GetCenterPivot(PlayerLook look){
        var pivot=look.BasePosition+(Vector3)AddedPosition.GetValue(look);
        pivot.y=Mathf.Max(pivot.y,(float)MinimumHeight.GetValue(look))-0.5f;
        return look.transform.parent.TransformPoint(pivot);
    }
    /// <summary>
    /// Reads the field with a null target, which is how reflection reads a static field.
    /// </summary>
    internal static int GetObstructionMask()=>(int)ObstructionMask.GetValue(null);
}
/// <summary>
/// DeclaredOnly limits each lookup to a single type, so the Find methods climb through the base
/// types themselves to reach inherited members.
/// </summary>
static class NativeSkinAccess {
    const BindingFlags MemberFlags=BindingFlags.Static|BindingFlags.Instance|BindingFlags.Public|
        BindingFlags.NonPublic|BindingFlags.DeclaredOnly;
    static readonly FieldInfo UpgradeIds=FindField(typeof(PlayerData),"upgradeIDs");
    static readonly PropertyInfo ActiveSkins=FindProperty(typeof(Player),"ActiveSkins");
    static readonly FieldInfo BodyOverride=FindField(typeof(PlayerAnimation),"overrideThirdPersonMesh");
    static readonly FieldInfo SelfRig=FindField(typeof(ThirdPersonAnimator),"thirdPersonRig");
    static readonly FieldInfo WingsuitOwner=FindField(typeof(Wingsuit),"player");
    static readonly FieldInfo FlightAnimation=FindField(typeof(Wingsuit),"thirdPersonFlyAnimation");
    /// <summary>
    /// Walks from the given type through each base type and returns the first field with that name,
    /// or null after the root.
    /// </summary>
    static FieldInfo FindField(Type type,string name){
        while(type!=null){
            var field=type.GetField(name,MemberFlags);
            if(field!=null)return field;
            type=type.BaseType;
        }
        return null;
    }
    static PropertyInfo FindProperty(Type type,string name){
        while(type!=null){
            var property=type.GetProperty(name,MemberFlags);
            if(property!=null)return property;
            type=type.BaseType;
        }
        return null;
    }
    internal static void ValidateLayout(){
        if(UpgradeIds==null||ActiveSkins==null||BodyOverride==null||SelfRig==null||
            WingsuitOwner==null||FlightAnimation==null)
            throw new MissingMemberException("The native Glider skin or animation layout changed.");
    }
    /// <summary>
    /// Validates the layout first because UpgradeIds is dereferenced. It then throws if any
    /// registered upgrade key already uses this numeric ID, so a new skin cannot share an ID with
    /// an existing upgrade.
    /// </summary>
    internal static void ValidateAvailableId(int numericId){
        ValidateLayout();
        if(!(UpgradeIds.GetValue(null) is IDictionary<UpgradeID,Upgrade> registered))
            throw new MissingFieldException("Cannot inspect native upgrade IDs.");
        foreach(var id in registered.Keys)if(id.ID==numericId)
            throw new InvalidOperationException("Numeric skin ID is already registered: "+numericId);
    }
    /// <summary>
    /// Returns null if the property's value is not a List of SkinInstance.
    /// </summary>
    internal static List<SkinInstance> GetActiveSkins(Player player)
        =>ActiveSkins.GetValue(player,null) as List<SkinInstance>;
    internal static void SetBodyOverride(PlayerAnimation animator,Mesh mesh)=>BodyOverride.SetValue(animator,mesh);
    /// <summary>
    /// The private field holds a GameObject. Returns its ThirdPersonRig component, or null when the
    /// field or the component is missing.
    /// </summary>
    internal static ThirdPersonRig GetSelfRig(ThirdPersonAnimator animator){
        var model=SelfRig.GetValue(animator) as GameObject;
        return model!=null?model.GetComponent<ThirdPersonRig>():null;
    }
    internal static Player GetWingsuitOwner(Wingsuit wingsuit)=>WingsuitOwner.GetValue(wingsuit) as Player;
    internal static PlayerAnimation.Key GetFlightAnimation(Wingsuit wingsuit)
        =>FlightAnimation.GetValue(wingsuit) as PlayerAnimation.Key;
    /// <summary>
    /// Looks the field up on the target's runtime type, so fields declared on subclasses are found.
    /// Throws MissingFieldException when the field is absent instead of skipping it.
    /// </summary>
    internal static void SetField(object target,string name,object value){
        var field=FindField(target.GetType(),name);
        if(field==null)throw new MissingFieldException(target.GetType().FullName,name);
        field.SetValue(target,value);
    }
}
/// <summary>
/// Unlike the other helpers, these lookups throw during type initialization, which surfaces as a
/// TypeInitializationException on first use.
/// </summary>
static class NativeWeaponAccess {
    static readonly FieldInfo ThirdPersonData=Find("thirdPersonData"),ThirdPersonScale=Find("thirdPersonScaleMultiplier"),Held=Find("isGunHeld");
    static readonly FieldInfo SecondMagazine=Find("mag1Model");
    static FieldInfo Find(string name)=>typeof(Gun).GetField(name,BindingFlags.Instance|BindingFlags.NonPublic)??throw new MissingFieldException(typeof(Gun).FullName,name);
    internal static Transform Mag1Model(Gun gun)=>gun==null?null:SecondMagazine.GetValue(gun) as Transform;
    /// <summary>
    /// Returns false with default data and a unit scale when the gun is not held, has no model, has
    /// no data array, or when the character index falls outside that array.
    /// </summary>
    internal static bool TryGet(Gun gun,Character character,out Gun.ThirdPersonData data,out Vector3 scale){
        data=default(Gun.ThirdPersonData);scale=Vector3.one;
        if(gun==null||character==null||gun.GunModel==null||!(bool)Held.GetValue(gun))return false;
        if(!(ThirdPersonData.GetValue(gun) is Gun.ThirdPersonData[] values)||character.Index<0||character.Index>=values.Length)return false;
        data=values[character.Index];
        var prefab=gun.Prefab as Gun;
        // The prefab's model scale is preferred over the instance's, then multiplied: a prefab
        // scale of one and a multiplier of 0.8 gives (0.8, 0.8, 0.8).
        scale=(prefab!=null&&prefab.GunModel!=null?prefab.GunModel.localScale:gun.GunModel.localScale)*(float)ThirdPersonScale.GetValue(gun);
        return true;
    }
}

/// <summary>
/// Produces a 0 to 1 weight for the seated arm pose. The last clip and its seated result are
/// cached, so the name check runs only when the clip changes.
/// </summary>
sealed class SeatedPoseContext {
    AnimationClip clip;bool sitting;
    internal float PrepareFrame(Player owner,SkinnedMeshRenderer body,SeatedArmPlayback playback){
        // A dead or animator-less owner, or one flying the wingsuit, clears the playback and gets
        // no seated weight.
        if(owner==null||!owner.IsAlive||owner.Animator==null||(GliderEquipment.FindWingsuit(owner)?.IsFlying??false)){
            playback?.Clear();return 0f;
        }
        var animator=owner.Animator;
        var rig=animator.SelfThirdPersonAnimator;
        // Uses the self third-person animator's state when the body is one of its rig's skin
        // renderers, otherwise layer 0 of the player's animation.
        var state=rig!=null&&rig.Rig!=null&&rig.Rig.SkinRenderers!=null&&Array.IndexOf(rig.Rig.SkinRenderers,body)>=0?rig.CurrentState:animator.GetCurrentState(0);
        return PrepareState(state,playback);
    }
    /// <summary>
    /// With a playback, each child of the state's layer is sampled at its weight times the layer
    /// weight, so 0.6 in a layer of 0.5 samples at 0.3. Without one, only the clip name decides.
    /// </summary>
    internal float PrepareState(AnimancerState state,SeatedArmPlayback playback){
        if(playback!=null){
            var layer=state?.Layer;
            if(layer==null||layer.Weight<=0f){playback.Clear();return 0f;}
            playback.BeginFrame(state.Clip);
            for(int i=0;i<layer.ChildCount;i++){
                var child=layer.GetChild(i);
                float weight=child.Weight*layer.Weight;
                if(weight>0f&&child.Clip!=null)playback.SampleClip(child.Clip,child.NormalizedTime,weight);
            }
            return playback.FinishFrame(state.Weight,layer.Weight);
        }
        if(state==null||state.Clip==null)return 0f;
        if(clip!=state.Clip){clip=state.Clip;sitting=SeatedArmProfile.IsSeatedClip(clip.name);}
        if(!sitting)return 0f;
        return Mathf.Clamp01(state.Weight);
    }
}
[BepInPlugin(Guid,"Miku Glider",Version)]
[MycoMod(null,ModFlags.ClientSideOnly)]
public sealed class MikuGliderPlugin : BaseUnityPlugin {
    public const string Guid="horse.mycopunk.mikuglider", Version="0.12.66";
    /// <summary>
    /// active becomes true only after patching succeeds, and it gates Update, OnEnable and
    /// RegisterSkins.
    /// </summary>
    Harmony harmony;bool active;
    internal static ModRuntime Runtime {get; private set;}
    internal static PorcelainMask Mask {get; private set;}
    void Awake(){
        harmony=new Harmony(Guid);
        try{
            // Runtime and Mask are static, and a runtime is created only when none exists yet.
            if(Runtime==null)Runtime=new ModRuntime(Logger,SkinCatalog.Variants,Config);
            // The runtime is created before patching because the patches read Runtime.
            harmony.PatchAll(typeof(MikuGliderPlugin).Assembly);
            active=true;
            Runtime.StartSession();
            PlayerData.AddRegisterUpgradesCallback(RegisterSkins);
        }catch(Exception exception){
            // Any failure during setup deactivates the plugin, so a half-initialized state is not
            // left running.
            Deactivate();Logger.LogError("Miku Glider initialization failed: "+exception);
        }
    }
    /// <summary>
    /// Runs from the game's upgrade registration callback. The mask is registered only while Mask
    /// is null, and a mask failure is logged without undoing the skins.
    /// </summary>
    void RegisterSkins(){
        if(!active)return;
        Runtime.RegisterSkins(Global.Instance.GliderCharacter);
        if(Mask==null)
            try{Mask=PorcelainMask.Register(Logger);Runtime.Inventory.SetSharedHat(Mask.Upgrade,Global.Instance);}
            catch(Exception exception){Logger.LogError("Could not register Porcelain Mask: "+exception);}
    }
    void Update(){if(active)Runtime.Update();}
    void OnDestroy(){Deactivate();}
    void OnEnable(){if(active)Runtime?.StartSession();}
    void OnDisable(){Runtime?.StopSession();}
    /// <summary>
    /// Disabling the component stops Unity's Update calls. Patches are removed and Runtime cleared
    /// only when no mask and no skins were registered; otherwise they stay so the lookup and
    /// appearance patches can still serve registered items.
    /// </summary>
    void Deactivate(){
        active=false;enabled=false;
        Runtime?.StopSession();
        if(Mask==null&&(Runtime==null||Runtime.Skins.Count==0)){harmony?.UnpatchSelf();Runtime=null;}
    }
}
[HarmonyPatch(typeof(PlayerAnimation),"OverrideSkinnedMeshes")]
static class NativeSkinMeshReplacementPatch {
    /// <summary>
    /// Runs before the game overrides skinned meshes and receives its private first-person flag
    /// through Harmony's triple-underscore field injection.
    /// </summary>
    static void Prefix(PlayerAnimation __instance,bool ___isFirstPerson)
        =>SkinAppearanceController.PrepareSkinChange(__instance,___isFirstPerson);
}
[HarmonyPatch(typeof(Player),"ApplySkins")]
static class PlayerSkinsAppliedPatch {
    /// <summary>
    /// Refreshes the player's appearance, then the mask. Utilities are refreshed only when an
    /// appearance controller exists.
    /// </summary>
    static void Postfix(Player __instance){
        var appearance=MikuGliderPlugin.Runtime?.Appearance;
        appearance?.RefreshPlayer(__instance);
        MikuGliderPlugin.Mask?.RefreshPlayer(__instance);
        if(appearance==null)return;
        appearance.RefreshUtilities(__instance);
    }
}
[HarmonyPatch(typeof(ThirdPersonAnimator),"UpdateMesh")]
static class SelfMeshUpdatedPatch {
    /// <summary>
    /// The prefix prepares the rig before the game rebuilds the mesh, and the postfix restores the
    /// skin visuals for the local player afterwards.
    /// </summary>
    static void Prefix(ThirdPersonAnimator __instance)
        =>SkinAppearanceController.PrepareRigSkinChange(NativeSkinAccess.GetSelfRig(__instance));
    static void Postfix(ThirdPersonAnimator __instance){
        var rig=NativeSkinAccess.GetSelfRig(__instance);
        if(rig!=null)MikuGliderPlugin.Runtime?.Appearance.EnsureRigVisuals(rig,Player.LocalPlayer);
    }
}
[HarmonyPatch(typeof(MenuRig),"LateUpdate")]
static class MenuRigUpdatePatch {
    /// <summary>
    /// Refreshes the menu preview before the rig's own LateUpdate. The postfix finishes the mask
    /// preview before the appearance visuals are ensured.
    /// </summary>
    static void Prefix(MenuRig __instance,Character ___character,Transform ___headBone)
        =>MikuGliderPlugin.Runtime?.Appearance.RefreshPreview(__instance,___character,___headBone);
    static void Postfix(MenuRig __instance,Transform ___headBone){
        MikuGliderPlugin.Mask?.FinishPreview(__instance);
        MikuGliderPlugin.Runtime?.Appearance.EnsurePreviewVisuals(__instance,___headBone);
    }
}
[HarmonyPatch(typeof(CharacterSelectWindow),"ApplySkin")]
static class CharacterPreviewMaterialsPatch {
    /// <summary>
    /// Releases any existing binding on the renderer and lets the appearance controller adjust the
    /// material list before the game applies it.
    /// </summary>
    static void Prefix(Renderer renderer,List<Material> mats,Mesh mesh){
        SkinAppearanceController.ReleaseVisualBinding(renderer);
        MikuGliderPlugin.Runtime?.Appearance.PreparePreviewMaterials(mesh,mats);
    }
}
[HarmonyPatch(typeof(GearSelectionWindow),"SetupSkinMaterials")]
static class GearPreviewSkinReplacementPatch {
    static void Prefix(GameObject root){
        if(root!=null)SkinAppearanceController.ReleaseVisualBinding(root.GetComponentInChildren<SkinnedMeshRenderer>());
    }
}
[HarmonyPatch(typeof(MenuRig),"OnDisable")]
static class MenuRigDisabledPatch {
    static void Postfix(MenuRig __instance){
        MikuGliderPlugin.Mask?.HidePreview(__instance);
        MikuGliderPlugin.Runtime?.Appearance.ResetPreview(__instance);
    }
}
[HarmonyPatch(typeof(Wingsuit),"OnSkinsApplied")]
static class WingsuitSkinsAppliedPatch {
    static void Postfix(Player ___player,Transform ___wingLeft,Transform ___wingRight,Transform ___salvoModel)
        =>MikuGliderPlugin.Runtime?.Appearance.ApplyUtilityMaterials(___player,___wingLeft,___wingRight,___salvoModel);
}
[HarmonyPatch(typeof(DeadPlayerPart),"Initialize_ClientRpc")]
static class DeathPartInitializedPatch {
    /// <summary>
    /// Releases materials applied by any earlier initialization of the same part before new ones
    /// are chosen.
    /// </summary>
    static void Prefix(DeadPlayerPart.PartSectionData[] ___sections)=>DeathPartDespawnPatch.Restore(___sections);
    static void Postfix(DeadPlayerPart.PartSectionData[] ___sections){
        var skins=MikuGliderPlugin.Runtime?.Skins;
        if(skins==null||___sections==null)return;
        foreach(var section in ___sections){
            if(section.meshes==null||section.meshes.Length==0)continue;
            var target=section.meshes[0];if(target==null||target.mesh==null)continue;
            var renderer=target.mesh.GetComponent<Renderer>();if(renderer==null)continue;
            var mesh=target.mesh.sharedMesh;
            // The first mesh of each section is compared with each skin's death torso and leg
            // meshes. The first match picks the torso or leg materials and stops the search.
            foreach(var skin in skins.Registered){
                bool torso=mesh==skin.Assets.GetMesh("death-torso");
                if(!torso&&mesh!=skin.Assets.GetMesh("death-legs"))continue;
                DeathPartMaterials.Apply(renderer,torso?skin.DeathTorsoMaterials:skin.DeathLegMaterials);
                break;
            }
        }
    }
}
[HarmonyPatch(typeof(DeadPlayerPart),"OnNetworkDespawn")]
static class DeathPartDespawnPatch {
    static void Prefix(DeadPlayerPart.PartSectionData[] ___sections)=>Restore(___sections);
    /// <summary>
    /// Returns each section's first mesh renderer to its materials from before
    /// DeathPartMaterials.Apply, skipping empty sections.
    /// </summary>
    internal static void Restore(DeadPlayerPart.PartSectionData[] sections){
        if(sections==null)return;
        foreach(var section in sections){
            if(section.meshes==null||section.meshes.Length==0)continue;
            var target=section.meshes[0];if(target==null||target.mesh==null)continue;
            var renderer=target.mesh.GetComponent<Renderer>();
            if(renderer!=null)DeathPartMaterials.Release(renderer);
        }
    }
}
[HarmonyPatch(typeof(PlayerData),"OnAwake")]
static class ProfileLoadedPatch {
    /// <summary>
    /// Grants owned items once the game's player data has finished its OnAwake.
    /// </summary>
    static void Postfix()=>MikuGliderPlugin.Runtime?.Inventory.GrantForLoadedProfile();
}
[HarmonyPatch(typeof(SkinInstance),nameof(SkinInstance.Upgrade),MethodType.Getter)]
static class SkinInstanceLookupPatch {
    /// <summary>
    /// Fills the result only when the game found no upgrade. The mask's ID maps to the mask; any
    /// other ID is looked up in the registered skins, and the result stays null if it is unknown.
    /// </summary>
    static void Postfix(SkinInstance __instance,ref Upgrade __result){
        if(__result==null)__result=__instance.upgradeID==PorcelainMask.NumericId?
            MikuGliderPlugin.Mask?.Upgrade:MikuGliderPlugin.Runtime?.Skins.FindById(__instance.upgradeID)?.Upgrade;
    }
}
[HarmonyPatch(typeof(MenuRig),"DrawHatPreview")]
static class MaskPreviewPatch {
    /// <summary>
    /// When the hat being drawn is the mask upgrade, the hat argument is swapped for the mask's
    /// preview before the game draws it.
    /// </summary>
    static void Prefix(MenuRig __instance,UpgradeInstance upgrade,ref SkinUpgradeProperty_Hat hat,Character ___character,Transform ___headBone){
        var mask=MikuGliderPlugin.Mask;
        if(mask!=null&&upgrade?.Upgrade==mask.Upgrade&&___character!=null&&___headBone!=null)
            hat=mask.Preview(__instance,___character,___headBone);
    }
}
}
