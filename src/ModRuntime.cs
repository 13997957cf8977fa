/*
 * Builds the mod's shared services from a logger, the skin variant list and the config file, in
 * dependency order. The registry comes first, then the inventory that reads it, the appearance
 * controller, the camera controller that uses appearance and hotkey settings, and the mission
 * audio. A session flag gates the per-frame work in Update, and mission audio stays inactive until
 * StartSession. StopSession turns the audio off even when stopping the camera throws.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace MikuGlider
{
    internal sealed class ModRuntime
    {
        internal ManualLogSource Logger { get; }
        internal SkinRegistry Skins { get; }
        internal SkinInventory Inventory { get; }
        internal SkinAppearanceController Appearance { get; }
        internal OrbitCameraController Camera { get; }
        internal DalekMissionAudio MissionAudio { get; }
        /// <summary>
        /// Starts false, so Update does nothing until StartSession is called.
        /// </summary>
        internal bool SessionEnabled { get; private set; }

        internal ModRuntime(
            ManualLogSource logger,
            IReadOnlyList<SkinVariantDefinition> variants,
            ConfigFile config)
        {
            Logger = logger;
            Skins = new SkinRegistry(variants, logger);
            Inventory = new SkinInventory(Skins, logger);
            Appearance = new SkinAppearanceController(Skins);
            Camera = new OrbitCameraController(Appearance, new HotkeySettings(config));
            MissionAudio = new DalekMissionAudio(new AudioSettings(config), logger);
            // Audio starts inactive so it only plays between StartSession and StopSession.
            MissionAudio.SetActive(false);
        }

        internal void RegisterSkins(Character character)
        {
            Inventory.SetCharacter(character);
            Skins.RegisterAll(character);
        }

        internal void Update()
        {
            if (!SessionEnabled)
            {
                return;
            }
            // Runs each frame while a session is enabled: it grants skins for the loaded profile
            // first, then reads camera input.
            Inventory.GrantForLoadedProfile();
            Camera.UpdateInput();
        }

        internal void StartSession()
        {
            SessionEnabled = true;
            MissionAudio.SetActive(true);
        }

        internal void StopSession()
        {
            SessionEnabled = false;
            // The finally block deactivates audio even when Camera.Stop throws, and the exception
            // still propagates to the caller.
            try
            {
                Camera.Stop();
            }
            finally
            {
                MissionAudio.SetActive(false);
            }
        }
    }
}
