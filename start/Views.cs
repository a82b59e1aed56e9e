// Compositions of the Menu scene's view and of the options and confirmation panels it and the pause menu bind.
using System;
using System.Linq;
using Menu;
using Player;
using Session;
using Settings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Start.Compose;

namespace Start
{
    /// <summary>
    /// Builds each panel as UI objects under a parent, then hands the parts to the view components.
    /// Parts go either through public fields or through Set, which names fields by string, so every
    /// Set name must match a field of that view.
    /// </summary>
    static class Views
    {
        public static MenuView Menu()
        {
            // The menu canvas is the root: MenuView sits on it and every panel below is built
            // under it.
            var root = Canvas("Menu").transform;
            var view = root.gameObject.Add<MenuView>();
            Text(root, "Title", "Project S");
            var status = Text(root, "Status");

            // Offline: identity, game choice and the session actions.
            var offline = Ui("Offline", root).transform;
            var username = Field(offline, "Username", "Your name");
            var usernameValidation = Text(offline, "Username message");
            var playerRole = Button(offline, "Player");
            var spectatorRole = Button(offline, "Spectator");
            var roleValue = Text(offline, "Role");
            // The colour choice stays on screen in the lobby too, where a change goes to the host.
            var colorPanel = Ui("Colors", root).transform;
            // One button per palette entry. Index i runs from 0 to Count - 1 and is cast to
            // PlayerColorId for its name, so colors[i] belongs to colour id i. Each button gets
            // Check and Lock children.
            var colors = Enumerable.Range(0, PlayerColorPalette.Count).Select(i =>
            {
                var button = Button(colorPanel, PlayerColorPalette.GetName((PlayerColorId)i));
                Ui("Check", button.transform, false);
                Ui("Lock", button.transform, false);
                return button;
            }).ToArray();
            var colorName = Text(colorPanel, "Color");
            var colorValidation = Text(colorPanel, "Color message");
            // GameChoice is a non-public type nested in MenuView, so it is found by reflection. If
            // its name or access changes, GetNestedType returns null and Array.CreateInstance
            // throws.
            var choice = typeof(MenuView).GetNestedType("GameChoice", System.Reflection.BindingFlags.NonPublic);
            // Array.CreateInstance gives a real GameChoice array, which the games field can take;
            // an object array would not match the field's type.
            var games = Array.CreateInstance(choice, Scenes.Games.Length);
            for (int i = 0; i < games.Length; i++)
            {
                object game = Activator.CreateInstance(choice);
                // Each choice carries the title shown, the scene to load and its own button, named
                // by scene and labelled with the title. games keeps the order of Scenes.Games.
                game.Set("displayName", Scenes.Games[i].title).Set("sceneName", Scenes.Games[i].scene)
                    .Set("button", Button(offline, Scenes.Games[i].scene, Scenes.Games[i].title));
                games.SetValue(game, i);
            }
            var gameValue = Text(offline, "Game");
            var solo = Button(offline, "Solo");
            var host = Button(offline, "Host");
            var browse = Button(offline, "Browse");
            var direct = Button(offline, "Direct");
            var options = Button(offline, "Options");
            var quit = Button(offline, "Quit");

            // Join by address, and the LAN browser.
            var directContent = Ui("Direct join", root, false).transform;
            var address = Field(directContent, "Address", "host[:port]");
            var join = Button(directContent, "Join");
            var browser = Ui("Browser", root, false).transform;
            var filter = Dropdown(browser, "Filter", "All games", "Same game");
            var refresh = Button(browser, "Refresh");
            var back = Button(browser, "Back");
            var browserStatus = Text(browser, "Browser status");
            // This RectTransform is what MenuView gets as sessionsContent.
            var sessions = Ui("Sessions", browser).GetComponent<RectTransform>();

            // Lobby: roster and session actions.
            var lobby = Ui("Lobby", root, false).transform;
            var lobbyDetails = Text(lobby, "Lobby");
            // One roster row per GameSession.MaxConnections, numbered from 1; a value of 4, for
            // example, would give Roster 1 to Roster 4.
            var rows = Enumerable.Range(0, GameSession.MaxConnections).Select(i => Ui("Roster " + (i + 1), lobby, false)).ToArray();
            var start = Button(lobby, "Start");
            var leave = Button(lobby, "Leave");
            var copy = Button(lobby, "Copy");
            // ClipboardLine reads the TMP_Text on this same object, so the Text helper must put
            // one there.
            Text(root, "Clipboard").gameObject.Add<ClipboardLine>();
            var dismiss = Button(root, "Dismiss");

            // Built before the Set chain because the same ConfirmationView goes both to the menu
            // view and to the options panel.
            var confirmation = Confirmation(root);
            // Each string names a field of MenuView. The roster arrays come from Select with
            // ToArray, which runs at once, so each row gets its Chip, Name and Color children in
            // that order. As a result, rosterColorChips[i], rosterNames[i] and rosterColorNames[i]
            // all belong to rows[i].
            view.Set("username", username).Set("address", address).Set("soloButton", solo).Set("hostButton", host)
                .Set("refreshButton", refresh).Set("joinButton", join).Set("startButton", start).Set("leaveButton", leave)
                .Set("sessionsContent", sessions).Set("sessionButtonPrefab", SessionButton()).Set("status", status)
                .Set("rosterRows", rows)
                .Set("rosterColorChips", rows.Select(r => Ui("Chip", r.transform).Add<Image>()).ToArray())
                .Set("rosterNames", rows.Select(r => Text(r.transform, "Name")).ToArray())
                .Set("rosterColorNames", rows.Select(r => Text(r.transform, "Color")).ToArray())
                .Set("usernameValidation", usernameValidation).Set("colorButtons", colors).Set("colorName", colorName)
                .Set("colorValidation", colorValidation).Set("playerRoleButton", playerRole)
                .Set("spectatorRoleButton", spectatorRole).Set("roleValue", roleValue).Set("games", games)
                .Set("gameValue", gameValue).Set("offlineContent", offline.gameObject).Set("lobbyContent", lobby.gameObject)
                .Set("browserContent", browser.gameObject).Set("directContent", directContent.gameObject)
                .Set("browseButton", browse).Set("backButton", back).Set("directButton", direct).Set("copyButton", copy)
                .Set("optionsButton", options).Set("quitButton", quit).Set("dismissButton", dismiss)
                .Set("gameFilter", filter).Set("browserStatus", browserStatus).Set("lobbyDetails", lobbyDetails)
                .Set("options", Options(root, confirmation)).Set("confirmation", confirmation);
            return view;
        }

        /// <summary>
        /// Composed once as a prefab, with no parent and an empty label; MenuView receives it as
        /// sessionButtonPrefab.
        /// </summary>
        static Button SessionButton() => EngineHost.ComposePrefab(() => Button(null, "Session", "").gameObject).GetComponent<Button>();

        // The clipboard has no screen: this line shows what Copy put on it (GUIUtility.systemCopyBuffer).
        sealed class ClipboardLine : MonoBehaviour
        {
            /// <summary>
            /// Starts empty, so a clipboard that is empty at start leaves the line's text
            /// untouched.
            /// </summary>
            string shown = "";

            void LateUpdate()
            {
                // Compared every frame, and the text is rewritten only when the clipboard differs
                // from the last value shown. For example, copying "abc" sets "Copied abc" once,
                // and the following frames return early.
                if (GUIUtility.systemCopyBuffer == shown) return;
                shown = GUIUtility.systemCopyBuffer;
                GetComponent<TMP_Text>().text = "Copied " + shown;
            }
        }

        /// <summary>
        /// Builds the question, Confirm and Cancel under one object and assigns them to the view's
        /// public fields; any parent can host it.
        /// </summary>
        public static ConfirmationView Confirmation(Transform parent)
        {
            var go = Ui("Confirmation", parent, false);
            var view = go.Add<ConfirmationView>();
            view.message = Text(go.transform, "Question");
            view.confirm = Button(go.transform, "Confirm");
            view.cancel = Button(go.transform, "Cancel");
            return view;
        }

        // Rows bind PlayerPreferences fields by key; a dropdown's values are what it stores for each choice.
        static readonly (int page, string key, string label, string[] choices, float[] values)[] Rows =
        {
            (0, "master", "Master volume", null, null), (0, "music", "Music volume", null, null),
            (0, "sfx", "Effects volume", null, null), (0, "ambience", "Ambience volume", null, null),
            (0, "ui", "Interface volume", null, null), (0, "voice", "Voice volume", null, null),
            (0, "muteUnfocused", "Mute when unfocused", null, null),
            (1, "micMuted", "Mute microphone", null, null), (1, "deafened", "Deafen", null, null),
            (1, "microphone", "Microphone", new string[0], null),
            (1, "transmission", "Transmission", new[] { "Push to talk", "Open mic" }, null),
            (1, "gain", "Input gain", null, new[] { 0f, 2f }), (1, "sensitivity", "Sensitivity", null, new[] { -60f, 0f }),
            (2, "windowMode", "Window mode", new[] { "Exclusive fullscreen", "Fullscreen window", "Maximized window", "Windowed" }, null),
            (2, "vsync", "VSync", new[] { "Off", "On" }, null),
            (2, "frameLimit", "Frame limit", new[] { "Unlimited", "30", "60", "120", "144" }, new[] { -1f, 30, 60, 120, 144 }),
            (3, "preset", "Quality preset", new[] { "Low", "Medium", "High", "Ultra", "Custom" }, null),
            (3, "renderScale", "Render scale", null, new[] { 0.5f, 1f }),
            (3, "msaa", "Anti-aliasing", new[] { "Off", "2x", "4x", "8x" }, new[] { 0f, 2, 4, 8 }),
            (3, "textures", "Texture quality", new[] { "Full", "Half", "Quarter" }, null),
            (3, "anisotropic", "Anisotropic filtering", new[] { "Off", "On", "Forced" }, null),
            (3, "shadows", "Shadows", null, null), (3, "softShadows", "Soft shadows", null, null),
            (3, "shadowResolution", "Shadow resolution", new[] { "512", "1024", "2048", "4096" }, new[] { 512f, 1024, 2048, 4096 }),
            (3, "shadowDistance", "Shadow distance", null, new[] { 10f, 150f }), (3, "lod", "Detail distance", null, new[] { 0.3f, 2f }),
            (3, "ao", "Ambient occlusion", null, null), (3, "post", "Post-processing", null, null),
            (3, "bloom", "Bloom", null, null), (3, "motionBlur", "Motion blur", null, null), (3, "grain", "Film grain", null, null),
            (4, "markTutorialNotes", "Mark tutorial notes", null, null),
        };

        /// <summary>
        /// A row's page indexes the titles below: 0 Audio, 1 Voice, 2 Display, 3 Graphics, 4 Game.
        /// For a dropdown, values[i] goes with choice i, so frameLimit's "60" is index 2 with value
        /// 60. Without choices, values holds a slider's minimum and maximum, as gain's 0 to 2.
        /// Microphone's empty list gives a dropdown with no options.
        /// </summary>
        public static OptionsView Options(Transform parent, ConfirmationView confirmation)
        {
            var go = Ui("Options panel", parent, false);
            var root = go.transform;
            var view = go.Add<OptionsView>();
            string[] titles = { "Audio", "Voice", "Display", "Graphics", "Game" };
            view.title = Text(root, "Options");
            // Tabs and pages are made from the same titles in the same order, so tabs[i] and
            // pages[i] share title i.
            view.tabs = titles.Select(t => Button(root, t + " tab", t)).ToArray();
            view.pages = titles.Select(t => Ui(t, root, false)).ToArray();
            view.rows = Rows.Select(r =>
            {
                var row = Ui(r.label, view.pages[r.page].transform).Add<OptionRow>();
                row.key = r.key;
                // The key must name a public field of PlayerPreferences. GetField runs for every
                // row, dropdowns included, and a missing name gives null, then a
                // NullReferenceException on FieldType.
                var type = typeof(PlayerPreferences).GetField(r.key).FieldType;
                // The control is chosen in this order: a choice list gives a dropdown, otherwise a
                // bool field gives a toggle, otherwise a slider. So a non-bool row with values {
                // 0.5f, 1f } gets a slider from 0.5 to 1.
                if (r.choices != null)
                {
                    row.dropdown = Dropdown(row.transform, r.label, r.choices);
                    row.values = r.values;
                }
                else if (type == typeof(bool)) row.toggle = Toggle(row.transform, r.label);
                else
                {
                    // Without values the range falls back to 0 to 1; with them, values[0] and
                    // values[1] are the ends.
                    row.slider = Slider(row.transform, r.label, r.values?[0] ?? 0, r.values?[1] ?? 1);
                    row.valueLabel = Text(row.transform, r.label);
                }
                // Every row kind gets a Hint text, made after its control.
                row.hint = Text(row.transform, "Hint");
                return row;
            }).ToArray();
            // The meter, the per-player voice list and the spectator voice choice all go on page
            // 1, the Voice page.
            view.meter = Text(view.pages[1].transform, "Meter");
            view.meterFill = Ui("Meter fill", view.pages[1].transform).Add<Image>();
            view.playersContent = Ui("Players", view.pages[1].transform).transform;
            // Every OptionsView built here receives a PlayerVoiceRow composed as a prefab.
            view.playerRowPrefab = VoiceRow();
            view.spectatorMode = Dropdown(view.pages[1].transform, "Spectator voice", "Global", "Spatial");
            // The resolution dropdown is built with no choices here.
            view.resolution = Dropdown(view.pages[2].transform, "Resolution");
            view.footer = Text(root, "Footer");
            view.apply = Button(root, "Apply");
            view.cancel = Button(root, "Cancel");
            view.defaults = Button(root, "Defaults");
            view.confirmation = confirmation;
            return view;
        }

        static PlayerVoiceRow VoiceRow() => EngineHost.ComposePrefab(() =>
        {
            var go = Ui("Player voice");
            var row = go.Add<PlayerVoiceRow>();
            row.label = Text(go.transform, "Player");
            // Per-player volume runs from 0 to 2, the same range as input gain.
            row.volume = Slider(go.transform, "Volume", 0, 2);
            row.muted = Toggle(go.transform, "Muted");
            return go;
        }).GetComponent<PlayerVoiceRow>();
    }
}
