// The host around the plug-in: BepInEx's part (config folder, the plug-in's GameObject, frames, unload) and the game's
// part (world, upgrades, profile, players, menu, camera keys, mission, death), one method per step.
// Each step records, per job, what the plug-in produced, read back from the objects and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Animancer;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Pigeon;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace MikuGlider.Example;

/// <summary>
/// Builds the game's world once in the constructor, then runs nine steps in a fixed order through
/// Run, with StepsDone marking the next one. Each step records what it sees with Note, filed under
/// a job number that indexes Jobs. Get reads those results back. Log lines are captured only while
/// a step is running, and Problems filters them.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// ConfigDir and Popup may be left null, and the constructor fills them. Skin and OtherSkin
    /// must equal the asset name of a registered skin, or Skin throws in step 3.
    /// </summary>
    public sealed class Options
    {
        public string ConfigDir, Skin = "MikuGlider", OtherSkin = "MikuGliderV2", Popup;
    }

    /// <summary>
    /// Index 0 is empty so the job numbers passed to Note (1 to 22) index this array directly.
    /// </summary>
    public static readonly string[] Jobs =
    {
        "", "load and unload", "settings from the config file", "register the three skins", "register the mask",
        "grant to the profile and save once", "saved skin instances resolve", "skin textures on body and arm materials",
        "body and body-hat swap", "animated hair", "skirt, coat and sleeve posing with surface clearance",
        "first-person wrist correction", "pose corrections (blend shapes and grip bones)", "mask fitted per skin and character",
        "wingsuit flight hair and utility materials", "first-person weapon layer (ImportAnimationSet)", "hair clips and spring",
        "seated arms, palm contact and standing arm clearance",
        "menu: preview body and hat, hair and garments, waist pose, material order, reset on close", "mask preview",
        "camera: free orbit, shoulder view, first person, weapon toggle, locks", "mission audio cue", "death part materials",
    };
    /// <summary>
    /// MaskId is the number of the plug-in's mask upgrade: Skins() leaves it out and Spawn adds it
    /// as a worn skin. HatId numbers the top hat that the constructor defines under the "game"
    /// namespace.
    /// </summary>
    public const int MaskId = 1296649537, HatId = 7001;

    public readonly Options Opt;
    /// <summary>
    /// Results are keyed and sorted by job number, and each job keeps its pairs in the order they
    /// were added. A key may repeat, for example after NewMission, and Get returns the last one.
    /// </summary>
    public readonly SortedDictionary<int, List<(string Key, string Value)>> Results = new();
    public readonly List<(string Level, string Text)> Log = new();
    public Global World;
    public Character Glider;
    public SkinUpgrade NativeHat;
    public MikuGliderPlugin Plugin;
    public PlayerData Profile;
    public Player Local, Other, Bruiser;
    public PlayerLook Look;
    public MenuRig Menu;
    /// <summary>
    /// This counts the steps already run and is also the index in steps of the next one.
    /// </summary>
    public int StepsDone;
    /// <summary>
    /// Both log handlers check this flag, so lines written outside Run and NewMission are dropped.
    /// </summary>
    bool running;
    readonly Transform prefabs;
    /// <summary>
    /// For each body renderer, this holds its bones array as it was taken at spawn, before
    /// ApplySkins. Copied and NativeBone compare against it, so every renderer they are given must
    /// be registered here.
    /// </summary>
    readonly Dictionary<SkinnedMeshRenderer, Transform[]> native = new();
    readonly Action[] steps;

    /// <summary>
    /// The levels counted as problems; Unload reports how many such lines were captured.
    /// </summary>
    public IEnumerable<string> Problems => Log.Where(l => l.Level is "Warning" or "Error" or "Fatal" or "Exception" or "Assert").Select(l => l.Level + ": " + l.Text);

    public Host(Options options)
    {
        Opt = options;
        // A new temporary folder per host means the plug-in's config file does not exist yet, so
        // the plug-in writes its defaults there.
        Opt.ConfigDir ??= Directory.CreateTempSubdirectory("mikuglider-config-").FullName;
        // The default popup is the same text block that Mission uses as the objective title.
        Opt.Popup ??= TextBlocks.GetString("o_kill");
        // Lines are kept while the host's steps run (the log sources are global).
        ManualLogSource.LogWritten += (level, _, text) => { if (running) Log.Add((level.ToString(), text)); };
        // Unity's Debug output is captured the same way as BepInEx's, with the log type's name as
        // the level.
        Debug.Logged += (type, text) => { if (running) Log.Add((type.ToString(), text)); };
        // steps[n - 1] is step n, and Run walks this array in order, so the order here is the
        // order of the run.
        steps = new Action[] { Load, Profiles, Players, Motion, MenuScene, CameraKeys, Mission, Death, Unload };
        // The game's world: shaders, the five characters (templates under an inactive root) and a native hat.
        Shader.Register("Universal Render Pipeline/Lit");
        Shader.Register("Universal Render Pipeline/Unlit");
        // The templates are parented under this root, which is made inactive before any of them is
        // built, so they stay inactive; Spawn and MenuScene instantiate active copies elsewhere.
        prefabs = new GameObject("Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        World = Global.Instance = ScriptableObject.CreateInstance<Global>();
        World.name = "Global";
        // The characters get indices 0 to 4 in this order, and only the Glider is kept in a field.
        World.GliderCharacter = Glider = BuildCharacter("Glider", 0);
        World.BruiserCharacter = BuildCharacter("Bruiser", 1);
        World.ScrapperCharacter = BuildCharacter("Scrapper", 2);
        World.WranglerCharacter = BuildCharacter("Wrangler", 3);
        World.MycologistCharacter = BuildCharacter("Mycologist", 4);
        // The hat's mesh and material come from a one-triangle Part under the inactive root, and
        // the same object serves as hatPrefab.
        var hat = Part("Top Hat", prefabs, Vector3.zero);
        NativeHat = ScriptableObject.CreateInstance<SkinUpgrade>();
        NativeHat.Define(HatId, "Top Hat");
        NativeHat.SkinType = SkinType.Hat;
        NativeHat.SetProperties(new UpgradeProperty[] { new SkinUpgradeProperty_Hat { hatPrefab = hat.gameObject, mesh = hat.GetComponent<MeshFilter>().sharedMesh, defaultMaterials = hat.GetComponent<MeshRenderer>().sharedMaterials.ToList() } });
        // The hat is registered for the Glider before step 2 calls PlayerData.LoadUpgrades.
        PlayerData.RegisterUpgrade(NativeHat, Glider, "game");
    }

    // Runs the host steps 1..step that have not run yet, in order (9 = BepInEx's unload at exit).
    public Host Run(int step)
    {
        running = true;
        // StepsDone is increased before the step runs, so a step that throws still counts as done
        // and is not repeated. A step above 9 would index past the array, and a step at or below
        // StepsDone runs nothing.
        try { while (StepsDone < step) steps[StepsDone++](); }
        finally { running = false; }
        return this;
    }

    /// <summary>
    /// This returns null when the job has no results. It also returns null when the key is missing,
    /// because LastOrDefault then yields a default tuple whose Value is null.
    /// </summary>
    public string Get(int job, string key) => Results.TryGetValue(job, out var list) ? list.LastOrDefault(r => r.Key == key).Value : null;

    /// <summary>
    /// The whole engine moves by dt, which defaults to one 30th of a second.
    /// </summary>
    public void Frame(float dt = 1f / 30f) => EngineLoop.Step(dt);

    void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

    void Note(int job, string key, object value)
    {
        if (!Results.TryGetValue(job, out var list)) Results[job] = list = new();
        // Null becomes "(none)". A float keeps up to three decimals in the invariant culture, so
        // 0.12345f gives "0.123" and 2f gives "2". A destroyed Unity object tests false and gives
        // "(destroyed)". An empty string sequence gives "(none)". A plain string is not an
        // IEnumerable<string>, so it falls to ToString.
        list.Add((key, value switch
        {
            null => "(none)",
            float f => f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            Object o => o ? o.name : "(destroyed)",
            IEnumerable<string> items => items.Any() ? string.Join(", ", items) : "(none)",
            _ => value.ToString(),
        }));
    }

    /// <summary>
    /// Every captured line that contains the text is joined with " | ", and the result is empty
    /// when none match.
    /// </summary>
    string LogLines(string text) => string.Join(" | ", Log.Where(l => l.Text.Contains(text)).Select(l => l.Text));

    // Step 1 (start): BepInEx reads the config folder and creates the plug-in's GameObject and component.
    void Load()
    {
        // The config path must be set before the component is added, so the plug-in's config file
        // is created in ConfigDir.
        Paths.ConfigPath = Opt.ConfigDir;
        Plugin = new GameObject("BepInEx_Manager").AddComponent<MikuGliderPlugin>();
        // One frame passes before the patches and the session state are read.
        Frame();
        Note(1, "patched methods", PatchedMethods());
        Note(1, "session enabled", MikuGliderPlugin.Runtime.SessionEnabled);
        var file = Plugin.Config.ConfigFilePath;
        Note(2, "file", file);
        Note(2, "CyclePerspective", Setting("Hotkeys", "CyclePerspective", Key.J));
        Note(2, "ToggleWeapon", Setting("Hotkeys", "ToggleWeapon", Key.K));
        Note(2, "EnableDalekMissionIntro", Setting("Audio", "EnableDalekMissionIntro", true));
        // Only lines that are not comments and contain " = " are counted, which are the entries
        // the plug-in wrote to the file.
        Note(2, "entries in file", File.ReadLines(file).Count(l => !l.StartsWith("#") && l.Contains(" = ")));
    }

    /// <summary>
    /// Through BepInEx, Bind returns the entry already bound or written under this section and key.
    /// The fallback is used only when there is none.
    /// </summary>
    public T Setting<T>(string section, string key, T fallback) => Plugin.Config.Bind(section, key, fallback).Value;

    /// <summary>
    /// This counts methods patched by any Harmony instance whose owners include the plug-in's Guid.
    /// </summary>
    static int PatchedMethods() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(MikuGliderPlugin.Guid));

    // Step 2: the game loads its upgrades (register-upgrades callbacks) and the profile.
    void Profiles()
    {
        // Loading runs the register-upgrades callbacks, so Skins() and Mask() can resolve only
        // after this call.
        PlayerData.LoadUpgrades();
        foreach (var skin in Skins())
        {
            var model = skin.FindProperty<SkinUpgradeProperty_Glider_CharacterModel>();
            Note(3, skin.name, $"id {skin.NumberID}, \"{skin.Name}\", {skin.Rarity}, {skin.Properties.Count} properties, body {model.thirdPersonMesh.name}, death torso {model.torsoData.mesh.subMeshCount} submeshes");
        }
        Note(3, "log", LogLines("Registered"));
        var mask = Mask();
        Note(4, mask.name, $"id {mask.NumberID}, \"{mask.Name}\", {mask.SkinType}, in Global upgrades: {World.Info.Upgrades.Contains(mask)}, prefab {mask.FindProperty<SkinUpgradeProperty_Hat>().hatPrefab.name}");
        // The profile is created only after the upgrades exist. Three frames then pass before its
        // owned instances and its save count are read.
        Profile = new PlayerData();
        Profile.OnAwake();
        Frames(3);
        foreach (var upgrade in Skins().Append(mask))
            Note(5, upgrade.name, PlayerData.GetUnlockedInstances(upgrade).Instances.Select(i => "owned by " + ((Object)i.Owner).name));
        Note(5, "saves", Profile.SaveCount);
        Note(5, "log", LogLines("cosmetic inventory"));
        // Each number is resolved through a bare SkinInstance, with no namespace given; the last
        // one is the mask.
        foreach (var id in new[] { 1296649045, 1296649046, 1296649047, 1296649048, MaskId })
            Note(6, "SkinInstance(" + id + ")", new SkinInstance(id).Upgrade);
    }

    /// <summary>
    /// This is evaluated each time it is enumerated and sorted by number. The cast throws if an
    /// upgrade in the plug-in's namespace is not a SkinUpgrade.
    /// </summary>
    public IEnumerable<SkinUpgrade> Skins() => PlayerData.RegisteredIDs.Where(id => id.Namespace == MikuGliderPlugin.Guid && id.ID != MaskId)
        .OrderBy(id => id.ID).Select(id => (SkinUpgrade)PlayerData.GetUpgradeFromID(id));

    public SkinUpgrade Mask() => (SkinUpgrade)PlayerData.GetUpgradeFromID(new UpgradeID(MaskId, MikuGliderPlugin.Guid));

    /// <summary>
    /// The match is on the asset name, not the display Name. The exception lists the registered
    /// asset names.
    /// </summary>
    public SkinUpgrade Skin(string key) => Skins().FirstOrDefault(s => s.name == key)
        ?? throw new ArgumentException($"Unknown skin {key}; registered: {string.Join(", ", Skins().Select(s => s.name))}");

    // Step 3: a local player, a second player and a Bruiser spawn wearing skins and hats; ApplySkins.
    void Players()
    {
        // Local wears Opt.Skin and the mask. Other also wears the native top hat. The Bruiser
        // wears only the mask.
        Local = Spawn("Local player", Glider, Vector3.zero, true, Skin(Opt.Skin).NumberID, MaskId);
        Other = Spawn("Second player", Glider, new Vector3(3f, 0f, 0f), false, Skin(Opt.OtherSkin).NumberID, MaskId, HatId);
        Bruiser = Spawn("Bruiser player", World.BruiserCharacter, new Vector3(-3f, 0f, 0f), false, MaskId);
        // ApplySkins is called only after all three players exist, and two frames then pass before
        // anything is read.
        foreach (var player in new[] { Local, Other, Bruiser }) player.ApplySkins();
        Frames(2);
        var body = BodyOf(Local);
        Note(7, "body materials", body.sharedMaterials.Select(m => m.name + " (_BaseMap " + m.GetTexture("_BaseMap")?.name + ")"));
        Note(7, "arm materials", Arms(Local).Select(a => a.sharedMaterial.name));
        Note(7, "self rig materials", BodyOf(Local.Animator.SelfThirdPersonAnimator.Rig).sharedMaterials.Select(m => m.name));
        // This asks which material replaces the template's face material, which is slot 0 of its
        // body, for the local player.
        Note(7, "template face material replaced by", Glider.GetMaterialSkin(Local, Glider.ThirdPersonModel.GetComponent<ThirdPersonRig>().SkinRenderers[0].sharedMaterials[0]));
        foreach (var player in new[] { Local, Other })
            Note(8, player.name, $"override {player.Animator.OverrideThirdPersonMesh.name}, rig {BodyOf(player).sharedMesh.name}");
        Note(8, "self rig", BodyOf(Local.Animator.SelfThirdPersonAnimator.Rig).sharedMesh);
        foreach (var player in new[] { Local, Other })
        {
            // The search includes inactive objects and returns the first transform whose name ends
            // with the suffix, so a missing hair object leaves null and the next line fails.
            var hair = Deep(player.Animator.ThirdPersonRig.transform, s => s.EndsWith(" animated hair"));
            Note(9, player.name, $"{hair.name} under {hair.parent.name}, active {hair.gameObject.activeInHierarchy}, tails {string.Join("/", hair.GetComponentsInChildren<SkinnedMeshRenderer>().Select(t => t.name + " " + t.sharedMaterial.name))}, body slot 1 {BodyOf(player).sharedMaterials[1].name}");
            var garments = Deep(player.Animator.ThirdPersonRig.transform, s => s.EndsWith(" pose garments"));
            // Passing true includes disabled renderers, which are then marked "(off)". _Cull is
            // shown only for materials that have it.
            Note(10, player.name, $"{garments.name}: {string.Join(", ", garments.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.name + (r.enabled ? "" : " (off)") + " [" + r.sharedMaterial.name + (r.sharedMaterial.HasProperty("_Cull") ? " _Cull " + r.sharedMaterial.GetFloat("_Cull") : "") + "]"))}");
        }
        foreach (var arm in Arms(Local))
            Note(11, arm.name, $"mesh {arm.sharedMesh.name}, {arm.bones.Length} bones, {arm.transform.Cast<Transform>().Count(c => c.name.StartsWith("Miku wrist transition"))} wrist joints");
        foreach (var renderer in Arms(Local).Prepend(body))
            Note(12, renderer.name, $"blend shapes [{string.Join(", ", Enumerable.Range(0, renderer.sharedMesh.blendShapeCount).Select(i => renderer.sharedMesh.GetBlendShapeName(i) + " " + renderer.GetBlendShapeWeight(i).ToString("0.#")))}], grip bones {renderer.bones.Count(b => b.name.StartsWith("Miku grip"))}");
        foreach (var player in new[] { Local, Other, Bruiser })
        {
            // The mask's hat instance is fetched for each of the three players, including the
            // Bruiser.
            var hat = Mask().FindProperty<SkinUpgradeProperty_Hat>().GetInstance(player, out _, out _);
            Note(13, player.name, $"{hat.transform.GetChild(0).GetComponent<MeshFilter>().sharedMesh.name} under {hat.transform.parent.name}");
        }
        // Each wing and the salvo contribute their own material and that of their first child, the
        // "part" that Spawn adds.
        Note(14, "wing and salvo materials", Wings(Local).SelectMany(w => new[] { w, w.GetChild(0) }).Select(w => w.GetComponent<MeshRenderer>().sharedMaterial.name).Distinct());
        Note(14, "wing meshes", Wings(Local).Select(w => w.GetComponent<MeshFilter>().sharedMesh.name));
        // Only the two wings are examined. The length is reduced by 1 because
        // GetComponentsInChildren includes the chain's root.
        Note(14, "flight hair", Wings(Local).Take(2).Select(w => $"{w.name}: source hidden {w.GetComponent<MeshRenderer>().forceRenderingOff}, {string.Join("+", w.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.name))}, chain {Deep(w, s => s == "Miku flight hair").GetComponentsInChildren<Transform>().Length - 1} bones"));
        // Only slot 2 of the set holds a clip, and layer 2 is read back right away, with no frame
        // in between.
        Local.Animator.ImportAnimationSet(new[] { null, null, Clip("Gun Fire") });
        var state = Local.Animator.GetCurrentState(2);
        Note(15, "layer 2", $"state {state.Clip.name}, stopped {state.Layer.IsStopped}, weight {state.Layer.Weight}");
    }

    // Step 4: frames that move the local player's body: thigh raised, a "Sit ..." clip with hands forward, flying on and off.
    void Motion()
    {
        var rig = Local.Animator.ThirdPersonRig;
        var body = BodyOf(Local);
        // The first skinned hair renderer found is used, and its bones[1] is the bone whose angle
        // is sampled.
        var hair = Deep(rig.transform, s => s.EndsWith(" animated hair")).GetComponentInChildren<SkinnedMeshRenderer>().bones[1];
        var wingHair = Deep(Wings(Local).First(), s => s == "Hair 7");
        // Each sample runs one Frame, so hairAngles(8) advances the engine by 8 frames. It records
        // the angle between the bone's local rotation and identity.
        string hairAngles(int frames) => string.Join(" ", Enumerable.Range(0, frames).Select(_ => { Frame(); return Quaternion.Angle(Quaternion.identity, hair.localRotation).ToString("0.#"); }));
        Note(16, "idle hair bone angles", hairAngles(8));
        Note(16, "spring: hair root bend while the body walks", string.Join(" ", Enumerable.Range(0, 6).Select(_ =>
        {
            // The body moves 0.04 along x per frame, 0.24 over six frames, and the bend is read on
            // the parent of the sampled bone.
            Local.transform.position += new Vector3(0.04f, 0f, 0f);
            Frame();
            return Quaternion.Angle(Quaternion.identity, hair.parent.localRotation).ToString("0.#");
        })));
        // After returning to the origin, 20 frames pass so the hair settles before the thighs
        // move.
        Local.transform.position = Vector3.zero;
        Frames(20);
        // Both thighs are pitched by -80 degrees and then held for three frames.
        Bone(rig, "joint_Thigh_L").localRotation = Bone(rig, "joint_Thigh_R").localRotation = Quaternion.Euler(-80f, 0f, 0f);
        Frames(3);
        Note(10, "thigh raised: skirt sector max angle", Deep(rig.transform, s => s == "Miku garment pose frame").GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Miku skirt sector")).Max(t => Quaternion.Angle(Quaternion.identity, t.localRotation)));
        // The bound skirt (the garment root's own, hidden renderer) against the surface that is drawn.
        var skirts = Deep(rig.transform, s => s.EndsWith(" pose garments")).GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // Zip pairs vertices by index and counts the pairs whose positions differ. Any extra
        // vertices on the longer mesh are ignored.
        Note(10, "thigh raised: skirt surface vertices moved out of the legs", skirts[0].sharedMesh.vertices.Zip(skirts[1].sharedMesh.vertices).Count(v => v.First != v.Second));
        Note(17, "thighs raised, no sit clip: bones copied", Copied(body));
        // An empty clip named "Sit Chair" is played on layer 0, and both shoulders are pitched by
        // -20 degrees so the hands reach forward.
        Local.Animator.Layers[0].Play(new AnimationClip { name = "Sit Chair" });
        foreach (var side in new[] { "_L", "_R" }) Bone(rig, "joint_Shoulder" + side).localRotation = Quaternion.Euler(-20f, 0f, 0f);
        Frames(10);
        Note(17, "\"Sit Chair\" playing: bones copied", Copied(body));
        Note(17, "hand copies moved from the animated hands", HandShift(body));
        // Flying is turned on for 15 hair samples, then turned off and sampled for 15 more.
        Local.Gear.OfType<Wingsuit>().First().IsFlying = true;
        Note(16, "flying hair bone angles", hairAngles(15));
        Note(14, "flying: wing hair tip angle", Quaternion.Angle(Quaternion.identity, wingHair.localRotation));
        Note(17, "flying: bones copied", Copied(body));
        Local.Gear.OfType<Wingsuit>().First().IsFlying = false;
        Note(16, "landed hair bone angles", hairAngles(15));
        // Back in Idle with the thighs level, the shoulders are rolled 8 degrees in opposite
        // directions on each side, bringing the hands toward the skirt.
        Local.Animator.Layers[0].Play(new AnimationClip { name = "Idle" });
        Bone(rig, "joint_Thigh_L").localRotation = Bone(rig, "joint_Thigh_R").localRotation = Quaternion.identity;
        foreach (var side in new[] { "_L", "_R" }) Bone(rig, "joint_Shoulder" + side).localRotation = Quaternion.Euler(-20f, 0f, side == "_L" ? 8f : -8f);
        Frames(10);
        Note(17, "standing, hands in the skirt: bones copied", Copied(body));
        Note(17, "standing clearance moved the hands by", HandShift(body));
        // The shoulders are reset and one frame passes, so later steps start from the rest pose.
        Bone(rig, "joint_Shoulder_L").localRotation = Bone(rig, "joint_Shoulder_R").localRotation = Quaternion.identity;
        Frame();
    }

    // Bones the renderer shows in place of its native bone of the same name (the plug-in's seated/arm copies).
    public int Copied(SkinnedMeshRenderer body) => body.bones.Where((b, i) => b != native[body][i] && b.name == native[body][i].name).Count();

    /// <summary>
    /// First throws if the native bones have no bone with this name.
    /// </summary>
    public Transform NativeBone(SkinnedMeshRenderer body, string name) => native[body].First(b => b.name == name);

    // How far the hands the renderer shows are from the animated (native) hands.
    public string HandShift(SkinnedMeshRenderer body) => string.Join(", ", new[] { "joint_Hand_L", "joint_Hand_R" }.Select(n => n + " " +
        Vector3.Distance(body.bones.First(b => b.name == n).position, NativeBone(body, n).position).ToString("0.###")));

    // Step 5: the menu previews the Glider with the local skin, the mask and a native hat, then closes.
    void MenuScene()
    {
        // The template is instantiated under a new active root, and its body bones are registered
        // before the menu or the plug-in changes them.
        var root = new GameObject("Menu character");
        var model = Object.Instantiate(Glider.ThirdPersonModel, root.transform);
        var body = BodyOf(model.GetComponent<ThirdPersonRig>());
        native[body] = body.bones;
        Menu = root.AddComponent<MenuRig>();
        // The menu rig is set up on the Glider with the copy's neck bone.
        Menu.Setup(Glider, Bone(model.GetComponent<ThirdPersonRig>(), "joint_Neck"));
        var skin = Skin(Opt.Skin);
        CharacterSelectWindow.ShowSkin(body, Glider, skin);
        var preview = new List<string>();
        var maskShown = new List<string>();
        // Each call sets the hat override for a single frame, then records the body mesh and the
        // mask preview surface, or "none" when no surface exists.
        void Show(UpgradeInstance hat)
        {
            Menu.OverrideHatThisFrame = hat;
            Frame();
            preview.Add(body.sharedMesh.name);
            var surface = Deep(root.transform, s => s == "Porcelain Mask preview");
            maskShown.Add(surface == null ? "none" : $"{surface.GetComponent<MeshFilter>().sharedMesh.name} under {surface.parent.name}, enabled {surface.GetComponent<MeshRenderer>().enabled}");
        }
        // Null clears the override, while the top hat instance in the middle call forces a native
        // hat for that frame.
        Show(null);
        Show(new UpgradeInstance(NativeHat, Glider));
        Show(null);
        Note(18, "preview mesh per frame (mask, top hat, mask)", preview);
        Note(19, "mask preview per frame (mask, top hat, mask)", maskShown);
        var hair = Deep(root.transform, s => s.EndsWith(" animated hair"));
        Note(18, "hair", $"{hair.name} under {hair.parent.name}");
        Note(18, "garments", Deep(root.transform, s => s.EndsWith(" pose garments")).GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.name));
        Note(18, "waist pose (right arm copies, euler)", new[] { "joint_Shoulder_R", "joint_Elbow_R", "joint_Wrist_R" }.Select(n => body.bones.First(b => b.name == n)).Select(b => b.name + (b == NativeBone(body, b.name) ? " native " : " copy ") + b.localEulerAngles));
        // The materials are passed in reverse order. Comparing the base maps given with the base
        // maps set shows whether ApplySkin kept that order.
        var reversed = body.sharedMaterials.Reverse().ToList();
        string Textures(IEnumerable<Material> mats) => string.Join("/", mats.Select(m => m.GetTexture("_BaseMap")?.name));
        Note(18, "ApplySkin materials given", Textures(reversed));
        CharacterSelectWindow.ApplySkin(body, reversed, body.sharedMesh);
        Note(18, "ApplySkin materials set", Textures(body.sharedMaterials));
        // After the gear window sets up its materials on the whole root, copied bones are counted
        // again.
        GearSelectionWindow.SetupSkinMaterials(root, Glider, skin);
        Note(18, "gear window: bones copied after release", Copied(body));
        Menu.OverrideHatThisFrame = new UpgradeInstance(NativeHat, Glider);
        Frame();
        Note(18, "before close", body.sharedMesh);
        // The menu closes by deactivating the root, and the mesh is read again with no frame in
        // between. The null-conditional turns a missing preview surface into "(none)".
        root.SetActive(false);
        Note(18, "after close", body.sharedMesh);
        Note(19, "after close: preview enabled", Deep(root.transform, s => s == "Porcelain Mask preview")?.GetComponent<MeshRenderer>().enabled);
    }

    // Step 6: J three times and K once over several frames (the configured keys), the camera updated every frame.
    void CameraKeys()
    {
        Cursor.visible = false;
        // A keyboard and a highlighter are created only if none exist yet.
        Keyboard.current ??= new Keyboard();
        Highlighter.Instance ??= new Highlighter();
        // These read the same keys the plug-in bound, which are J and K unless the config file
        // says otherwise.
        var perspective = Setting("Hotkeys", "CyclePerspective", Key.J);
        var weapon = Setting("Hotkeys", "ToggleWeapon", Key.K);
        // The locks are taken as a string before any key is pressed, and the last line compares
        // that string with the one after all four presses.
        var locks = Locks(Local);
        var gun = Local.Gear.OfType<Gun>().First().GunModel.GetComponent<Renderer>();
        var selfRig = Local.Animator.SelfThirdPersonAnimator.Rig;
        void Press(Key key, string what)
        {
            // Each press is followed by 8 frames of horizontal mouse movement and then 2 still
            // frames, 10 frames in all. A missing reticle makes Find return null, which is
            // recorded as 0 marks.
            Keyboard.current.Press(key);
            Look.MouseDelta = new Vector2(6f, 0f);
            Frames(8);
            Look.MouseDelta = Vector2.zero;
            Frames(2);
            var reticle = Look.StaticReticle.Find("MikuGlider shoulder reticle");
            Note(20, what + " " + key, $"third person {Look.IsInThirdPerson}, mode {MikuGliderPlugin.Runtime.Camera.Mode}, orbit {Look.OrbitDistance:0.##}, " +
                $"body yaw {Local.transform.eulerAngles.y:0.#}, camera yaw {Look.transform.eulerAngles.y:0.#}, reticle marks {(reticle ? reticle.childCount : 0)}, " +
                $"weapon copy {(Deep(selfRig.WeaponRootThirdPerson, s => s == "MikuThirdPersonWeapon") ? "shown" : "none")}, gun hidden {gun.forceRenderingOff}, locks {Locks(Local)}");
        }
        Note(20, "start", $"locks {locks}");
        // The order is perspective, perspective, weapon, perspective, each recorded under its own
        // label.
        Press(perspective, "1st");
        Press(perspective, "2nd");
        Press(weapon, "weapon");
        Press(perspective, "3rd");
        Note(20, "locks restored", Locks(Local) == locks);
    }

    /// <summary>
    /// Four lock counters joined by "/", for example "0/0/0/0".
    /// </summary>
    static string Locks(Player p) => $"{p.MovementControlLocks}/{p.GearLocks}/{p.InteractionLocks}/{p.FiringLocks}";

    // Step 7 again, for a new roll (the 50% decision cannot be injected).
    public Host NewMission()
    {
        // The previous flag is restored, and StepsDone is left unchanged, so this can run any
        // number of times. Each run appends new results under job 21.
        var was = running;
        running = true;
        try { Mission(); }
        finally { running = was; }
        return this;
    }

    // Step 7: the objective popup on a new mission, then again on the same mission.
    void Mission()
    {
        // Each run uses a new HUD and a new MissionManager whose kill objective takes its title
        // from the "o_kill" text block.
        var hud = new MissionHUD();
        MissionManager.Instance = new MissionManager { CurrentObjective = new KillObjective { ObjectiveInfoList = new[] { new Objective.ObjectiveInfo { title = TextBlocks.GetString("o_kill") } } } };
        // These counts are taken before the popup, so only the log lines and audio posts of this
        // run are reported.
        int before = Log.Count, posted = AkAudioInputManager.Posted.Count;
        // The popup shows, half a second passes over five 0.1-second frames, then it hides and
        // shows again on the same mission, followed by one more frame.
        hud.ShowNewObjective(Opt.Popup, false, true, false);
        for (int i = 0; i < 5; i++) Frame(0.1f);
        hud.HideNewObjective();
        hud.ShowNewObjective(Opt.Popup, false, true, false);
        Frame(0.1f);
        Note(21, "popup", Opt.Popup);
        // Only lines that start with "Dalek" are kept as decisions.
        Note(21, "decisions", Log.Skip(before).Where(l => l.Text.StartsWith("Dalek")).Select(l => l.Text));
        Note(21, "Wwise inputs", AkAudioInputManager.Posted.Skip(posted).Select(a => $"{a.EventName} #{a.PlayingId}: {a.Format.uSampleRate} Hz x{a.Format.channelConfig.uNumChannels}, {a.SamplesPulled} samples pulled, finished {a.Finished}"));
    }

    // Step 8: the local player dies: a torso and a legs part are initialized, then despawned.
    void Death()
    {
        // Each part comes from Part with skinned set, so it starts with two materials, its own
        // name and that name plus " 2". The torso section is the one with legs false.
        var part = new GameObject("Dead player").AddComponent<DeadPlayerPart>();
        var torso = Part("Torso", part.transform, Vector3.zero, true).GetComponent<SkinnedMeshRenderer>();
        var legs = Part("Legs", part.transform, Vector3.zero, true).GetComponent<SkinnedMeshRenderer>();
        part.Sections = new[] { Section(false, torso), Section(true, legs) };
        part.Initialize_ClientRpc(Local);
        foreach (var r in new[] { torso, legs }) Note(22, r.name + " spawned", $"{r.sharedMesh.name}: {string.Join(", ", r.sharedMaterials.Select(m => m.name))}");
        // Materials are read once after Initialize_ClientRpc and again after despawn, to show what
        // each stage left on the parts.
        part.OnNetworkDespawn();
        foreach (var r in new[] { torso, legs }) Note(22, r.name + " despawned", r.sharedMaterials.Select(m => m.name));
    }

    /// <summary>
    /// Each section holds exactly one renderer.
    /// </summary>
    static DeadPlayerPart.PartSectionData Section(bool legs, SkinnedMeshRenderer r) =>
        new() { legs = legs, meshes = new[] { new DeadPlayerPart.PartSectionData.PartMesh { mesh = r } } };

    // Step 9 (end of step 1): BepInEx destroys the plug-in's GameObject at exit (OnDisable, OnDestroy).
    void Unload()
    {
        // The notes are taken right after Destroy, with no frame in between. Runtime is read with
        // a null-conditional, so a missing runtime is recorded as "(none)".
        Object.Destroy(Plugin.gameObject);
        Note(1, "after OnDisable/OnDestroy", $"enabled {Plugin.enabled}, session enabled {MikuGliderPlugin.Runtime?.SessionEnabled}, patched methods {PatchedMethods()} (kept while skins are registered)");
        // This counts every problem line captured across all the steps that have run.
        Note(1, "errors logged", Problems.Count());
    }

    // ---- the game's objects ----

    static readonly string[] Side = { "Shoulder", "Elbow", "Wrist", "Hand", "Thumb01", "Thumb03", "Index01", "Index03", "Middle01", "Middle03", "Middle04", "Ring03", "Pinky01", "Pinky03" };
    /// <summary>
    /// Each entry is the parent's index within Side, and -1 attaches the bone to body bone 2,
    /// joint_Spine03. For example, Thumb03 (5) hangs from Thumb01 (4), which hangs from Hand (3).
    /// </summary>
    static readonly int[] SideParent = { -1, 0, 1, 2, 3, 4, 3, 6, 3, 8, 9, 3, 3, 12 };
    /// <summary>
    /// These are rest positions in model space for the right side. BuildCharacter negates x for the
    /// left side.
    /// </summary>
    static readonly Vector3[] SidePos = { new(.18f, 1.4f, 0), new(.2f, 1.12f, 0), new(.22f, .88f, 0), new(.22f, .85f, 0), new(.2f, .83f, .03f), new(.2f, .79f, .04f), new(.2f, .78f, .02f),
        new(.2f, .73f, .02f), new(.22f, .78f, 0), new(.22f, .73f, 0), new(.22f, .71f, 0), new(.23f, .74f, -.01f), new(.24f, .79f, -.02f), new(.24f, .75f, -.02f) };

    // The rig of RIG.md: 37 body bones, two 28-bone first-person arms; bind pose i = Translate(-rest position i).
    Character BuildCharacter(string name, int index)
    {
        // The rig has 9 body bones plus 14 per side, 37 in all. Each side's bones follow the
        // body's in the order of Side.
        var c = ScriptableObject.CreateInstance<Character>();
        c.name = name;
        c.Index = index;
        var names = new List<string> { "joint_Pelvis", "joint_Spine02", "joint_Spine03", "joint_Neck", "joint_Head", "joint_Thigh_L", "joint_Knee_L", "joint_Thigh_R", "joint_Knee_R" };
        var parents = new List<int> { -1, 0, 1, 2, 3, 0, 5, 0, 7 };
        var pos = new List<Vector3> { new(0, 1, 0), new(0, 1.15f, 0), new(0, 1.3f, 0), new(0, 1.5f, 0), new(0, 1.6f, 0), new(-.1f, .95f, 0), new(-.1f, .5f, 0), new(.1f, .95f, 0), new(.1f, .5f, 0) };
        foreach (var (suffix, sign) in new[] { ("_L", -1f), ("_R", 1f) })
        {
            int first = names.Count;
            for (int i = 0; i < Side.Length; i++)
            {
                names.Add("joint_" + Side[i] + suffix);
                // A side parent is offset by the side's first index, so joint_Hand_R's index is
                // the count of bones before the right side plus 3.
                parents.Add(SideParent[i] < 0 ? 2 : first + SideParent[i]);
                pos.Add(new Vector3(sign * SidePos[i].x, SidePos[i].y, SidePos[i].z));
            }
        }
        var model = new GameObject(name + " model").transform;
        model.SetParent(prefabs, false);
        var rig = model.gameObject.AddComponent<ThirdPersonRig>();
        var bones = Bones(model, names, parents, pos);
        var lit = Shader.Find("Universal Render Pipeline/Lit");
        // The body mesh has two submeshes, with the face material in slot 0 and the body material
        // in slot 1.
        var body = Skinned("Body", model, NativeMesh(name + " body", pos, 2), bones, new Material(lit) { name = name + " face" }, new Material(lit) { name = name + " body" });
        rig.SkinRenderers = new Renderer[] { body };
        // The head is bone 4, joint_Head, while the hat hangs from bone 3, joint_Neck, raised by
        // the offset.
        rig.HeadBone = bones[4];
        rig.HatBone = bones[3];
        rig.HatOffset = new Vector3(0f, 0.1f, 0.05f);
        // The third-person weapon root is a child of the right hand.
        rig.WeaponRootThirdPerson = new GameObject("weapon_R").transform;
        rig.WeaponRootThirdPerson.SetParent(bones[names.IndexOf("joint_Hand_R")], false);
        // The first-person root gets Armature as child 0, then Arm_L and Arm_R as children 1 and
        // 2, which is what Arms() relies on.
        var hands = new GameObject(name + " first person").transform;
        hands.SetParent(prefabs, false);
        var armature = new GameObject("Armature").transform;
        armature.SetParent(hands, false);
        var armMaterial = new Material(lit) { name = name + " arms" };
        foreach (var (side, x) in new[] { ("L", -0.2f), ("R", 0.2f) })
        {
            // Indices 0 to 3 form the arm chain, and a few fixed indices get finger names on one
            // side. All other bones are named jnt_side_bone_i.
            var armNames = Enumerable.Range(0, 28).Select(i => i switch
            {
                0 => $"jnt_{side}_arm_01", 1 => $"jnt_{side}_forearm_01", 2 => $"jnt_{side}_hand_01", 3 => $"jnt_{side}_handRoot_01",
                4 when side == "R" => "jnt_R_IndexA", 19 when side == "R" => "jnt_R_PinkyA", 24 when side == "L" => "jnt_L_ThumbA", _ => $"jnt_{side}_bone_{i}",
            }).ToList();
            // The chain lies along z at 0, 0.25, 0.5 and 0.52. Every other bone sits at 0.6, at
            // the arm's x.
            var armPos = Enumerable.Range(0, 28).Select(i => new Vector3(x, 0f, i < 4 ? new[] { 0f, .25f, .5f, .52f }[i] : .6f)).ToList();
            // Each chain bone's parent is the previous one, and the first hangs from the Armature.
            // All other bones are children of handRoot, index 3.
            var armBones = Bones(armature, armNames, Enumerable.Range(0, 28).Select(i => i < 4 ? i - 1 : 3).ToList(), armPos);
            Skinned("Arm_" + side, hands, NativeMesh(name + " arm " + side, armPos, 1), armBones, armMaterial);
        }
        c.ThirdPersonModel = model.gameObject;
        c.FirstPersonModel = hands.gameObject;
        c.ThirdPersonAnimationSet = new ThirdPersonGearAnimationSet { idle = Clip("Idle"), run = Clip("Run"), slide = Clip("Slide"), jumpLoop = Clip("Jump Loop") };
        c.ThirdPersonCrouchAnimationSet = new ThirdPersonGearAnimationSet { idle = Clip("Crouch Idle"), run = Clip("Crouch Run"), slide = Clip("Slide"), jumpLoop = Clip("Jump Loop") };
        return c;
    }

    static Transform[] Bones(Transform root, List<string> names, List<int> parents, List<Vector3> pos)
    {
        // A parent must come before its children in the lists. Each local position is the
        // difference from the parent's rest position, so under an unmoved root every bone sits at
        // its rest position.
        var bones = new Transform[names.Count];
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i] = new GameObject(names[i]).transform;
            bones[i].SetParent(parents[i] < 0 ? root : bones[parents[i]], false);
            bones[i].localPosition = pos[i] - (parents[i] < 0 ? Vector3.zero : pos[parents[i]]);
        }
        return bones;
    }

    static SkinnedMeshRenderer Skinned(string name, Transform parent, Mesh mesh, Transform[] bones, params Material[] materials)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var r = go.AddComponent<SkinnedMeshRenderer>();
        r.sharedMesh = mesh;
        r.bones = bones;
        // The first bone is the root bone, and the bounds are fixed at one unit wide and two high.
        r.rootBone = bones[0];
        r.sharedMaterials = materials;
        r.localBounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
        return r;
    }

    // A native skinned mesh: one triangle per submesh on bone 0, bind poses from the rest positions.
    static Mesh NativeMesh(string name, List<Vector3> rest, int submeshes)
    {
        var mesh = new Mesh { name = name };
        // Vertex i is offset by 0.05 times i mod 3 in x and 0.05 times i / 3 in y, and every third
        // vertex also moves 0.05 in z. For 2 submeshes, vertex 4 is rest[0] plus (0.05, 0.05, 0).
        mesh.vertices = Enumerable.Range(0, 3 * submeshes).Select(i => rest[0] + new Vector3(i % 3 * 0.05f, i / 3 * 0.05f, (i % 3 == 2 ? 0.05f : 0f))).ToArray();
        mesh.boneWeights = mesh.vertices.Select(_ => new BoneWeight { boneIndex0 = 0, weight0 = 1f }).ToArray();
        // There is one bind pose per rest position, so the renderer's bones array must have the
        // same length. All weight is on bone 0.
        mesh.bindposes = rest.Select(p => Matrix4x4.Translate(-p)).ToArray();
        mesh.subMeshCount = submeshes;
        for (int s = 0; s < submeshes; s++) mesh.SetTriangles(new[] { 3 * s, 3 * s + 1, 3 * s + 2 }, s);
        mesh.RecalculateBounds();
        return mesh;
    }

    // A mesh part (MeshFilter + MeshRenderer, or a SkinnedMeshRenderer) with one triangle.
    static Transform Part(string name, Transform parent, Vector3 position, bool skinned = false)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        var mesh = new Mesh { name = name, vertices = new[] { Vector3.zero, Vector3.up * 0.1f, Vector3.forward * 0.1f } };
        mesh.triangles = new[] { 0, 1, 2 };
        var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
        // A skinned part gets no bones and two materials. A plain part gets a MeshFilter and one
        // material.
        if (skinned) go.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
        else go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = skinned ? (Renderer)go.GetComponent<SkinnedMeshRenderer>() : go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = skinned ? new[] { material, new Material(material) { name = name + " 2" } } : new[] { material };
        return go.transform;
    }

    /// <summary>
    /// The clip is empty and named, with a 0.1 fade.
    /// </summary>
    static PlayerAnimation.Key Clip(string clip) => new() { clip = new AnimationClip { name = clip }, fadeDuration = 0.1f };

    Player Spawn(string name, Character character, Vector3 position, bool local, params int[] skins)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var player = go.AddComponent<Player>();
        player.Character = character;
        var animator = player.Animator = go.AddComponent<PlayerAnimation>();
        animator.PlayerMovement = player;
        animator.IsFirstPerson = local;
        animator.ThirdPersonRig = Object.Instantiate(character.ThirdPersonModel, go.transform).GetComponent<ThirdPersonRig>();
        // The native bones are taken right after instantiation, before any skin is applied.
        native[BodyOf(player)] = BodyOf(player).bones;
        animator.FirstPersonRoot = Object.Instantiate(character.FirstPersonModel, go.transform).transform;
        animator.WeaponRoot = new GameObject("WeaponRoot").transform;
        animator.WeaponRoot.SetParent(animator.FirstPersonRoot, false);
        // The grip sits at z 0.52, the same depth as the arms' handRoot rest position.
        Part("Grip", animator.WeaponRoot, new Vector3(0f, 0f, 0.52f));
        var gun = Part("PlaceholderGun", animator.WeaponRoot, new Vector3(0f, -0.05f, 0.6f)).gameObject.AddComponent<Gun>();
        gun.GunModel = gun.transform;
        var gunSet = new ThirdPersonGearAnimationSet { idle = Clip("Gun Idle"), run = Clip("Gun Run"), slide = Clip("Gun Slide"), jumpLoop = Clip("Gun Jump") };
        // Five identical third-person entries all share the gun animation set.
        gun.ThirdPersonDataList = Enumerable.Range(0, 5).Select(_ => new Gun.ThirdPersonData { position = new Vector3(0f, 0.02f, 0.1f), rotation = Quaternion.identity, animationSet = gunSet }).ToArray();
        var suit = new GameObject("Wingsuit").AddComponent<Wingsuit>();
        suit.transform.SetParent(Bone(animator.ThirdPersonRig, "joint_Spine03"), false);
        // Each wing and the salvo get a child part, which step 3 reads through GetChild(0).
        var parts = new[] { "Wing_L", "Wing_R", "Salvo" }.Select(n => { Transform t = Part(n, suit.transform, Vector3.zero); Part(n + " part", t, Vector3.zero); return t; }).ToArray();
        suit.Initialize(player, parts[0], parts[1], parts[2], Clip("Glider Fly"));
        suit.Prefab = suit;
        player.Gear.Add(gun);
        player.Gear.Add(suit);
        // The gun is selected, so it is the gear held when the steps begin.
        player.SelectGear(gun);
        if (local)
        {
            var self = Object.Instantiate(character.ThirdPersonModel, go.transform);
            self.name = "Self rig";
            var tpa = self.AddComponent<ThirdPersonAnimator>();
            tpa.RigObject = self;
            tpa.Owner = player;
            tpa.CurrentCharacter = character;
            native[BodyOf(tpa.Rig)] = BodyOf(tpa.Rig).bones;
            animator.SelfThirdPersonAnimator = tpa;
            Look = new GameObject("Camera").AddComponent<PlayerLook>();
            Look.transform.SetParent(go.transform, false);
            Look.StaticReticle = new GameObject("Static reticle", typeof(RectTransform)).transform;
            Look.Reticle = (RectTransform)new GameObject("Reticle", typeof(RectTransform)).transform;
            Player.LocalPlayer = player;
        }
        // Skins are added by bare number, in the order given.
        foreach (var id in skins) player.ActiveSkins.Add(new SkinInstance(id));
        return player;
    }

    public static SkinnedMeshRenderer BodyOf(Player player) => BodyOf(player.Animator.ThirdPersonRig);
    public static SkinnedMeshRenderer BodyOf(ThirdPersonRig rig) => (SkinnedMeshRenderer)rig.SkinRenderers[0];
    /// <summary>
    /// Children 1 and 2 of the first-person root are Arm_L and Arm_R, since child 0 is the
    /// Armature.
    /// </summary>
    public static SkinnedMeshRenderer[] Arms(Player player) => new[] { 1, 2 }.Select(i => player.Animator.FirstPersonRoot.GetChild(i).GetComponent<SkinnedMeshRenderer>()).ToArray();
    /// <summary>
    /// These are the first three children of the first Wingsuit found: Wing_L, Wing_R and Salvo.
    /// </summary>
    public static Transform[] Wings(Player player) => player.GetComponentsInChildren<Wingsuit>()[0].transform.Cast<Transform>().Take(3).ToArray();
    public static Transform Bone(ThirdPersonRig rig, string name) => Deep(rig.transform, s => s == name);
    /// <summary>
    /// The root itself and inactive objects are included in the search. It returns the first match
    /// in hierarchy order, or null when nothing matches.
    /// </summary>
    public static Transform Deep(Transform root, Func<string, bool> name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => name(t.name));
}
