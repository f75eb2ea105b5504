/*
 * Builds and runs a workbench panel placed inside the game's main player canvas, which is created
 * lazily by Show and torn down by Shutdown. Tick is meant to be called every frame. It destroys
 * the panel when the local player or canvas goes away, hides it on death, pause, chat, leaving the
 * station or Escape, and otherwise redraws it at most every 0.2 s. The buttons change shared
 * static state (tab, page, inventoryPage, selected) and redraw at once. Show sends
 * LuminousWorkbench.Request code 0, assembling sends code 1 with the recipe key, and buying sends
 * code 2 with a material key.
 */
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TORTENEX.DLC.JALTANIX.Content.Island8
{
    internal static class LuminousWorkbenchUI
    {
        /// <summary>
        /// Panel root, created by Build and destroyed by Shutdown; null means nothing is built.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// Canvas the panel was built under; Show and Tick compare it with the live canvas to
        /// detect a replaced UI.
        /// </summary>
        private static CanvasGroup canvasOwner;
        private static TMP_FontAsset font;
        private static TextMeshProUGUI title, details, inventory, status, pageLabel, inventoryPageLabel;
        /// <summary>
        /// The nine recipe row buttons and their labels, kept index-aligned so row i uses
        /// labels[i].
        /// </summary>
        private static readonly List<Button> rows = new List<Button>();
        private static readonly List<TextMeshProUGUI> labels = new List<TextMeshProUGUI>();
        private static readonly List<Button> tabs = new List<Button>();
        private static readonly List<TextMeshProUGUI> tabLabels = new List<TextMeshProUGUI>();
        private static Button craft;
        private static TextMeshProUGUI craftLabel;
        private static LuminousRecipe selected;
        /// <summary>
        /// tab picks the recipe list (0, 1 or 2), page is the nine-row page of that list, and
        /// inventoryPage is the 18-line page of stored components.
        /// </summary>
        private static int tab, page, inventoryPage;
        /// <summary>
        /// Unscaled time before which Tick skips redrawing.
        /// </summary>
        private static float refresh;
        /// <summary>
        /// Status line text; when empty, Render shows an NPC line instead.
        /// </summary>
        internal static string Message = "";
        internal static bool Open => root && root.activeSelf;

        private static string T(string ru, string en) => LuminousWorkbench.Text(ru, en);

        private static CanvasGroup CurrentCanvas()
        {
            // Reads PlayerUI's static private "_instance" field through reflection, so a missing
            // instance yields null and no canvas.
            PlayerUI ui = (PlayerUI)AccessTools.Field(typeof(PlayerUI), "_instance").GetValue(null);
            return ui ? FaunaPack.Read<CanvasGroup>(ui, "_mainCanvas") : null;
        }
        internal static void Show()
        {
            CanvasGroup current = CurrentCanvas();
            if (!current) return;
            // Builds again when the panel is missing or the game's canvas has been replaced since
            // the last build.
            if (!root || canvasOwner != current) Build();
            if (!root) return;
            root.SetActive(true);
            PlayerCamera.ToggleMouse(true);
            LuminousWorkbench.Request(0, "");
            // Zeroing the timer makes the next Tick redraw at once.
            refresh = 0f;
        }

        private static void Close()
        {
            if (!Open) return;
            root.SetActive(false);
            // The mouse is handed back to the camera only while the local player is initialised.
            if (Player.LocalPlayer && Player.LocalPlayer.IsClientInitialized) PlayerCamera.ToggleMouse(false);
        }

        internal static void Tick()
        {
            // A root destroyed from outside leaves stale buttons in the lists, so Shutdown clears
            // them. When nothing was ever built, this just returns.
            if (!root) { if (rows.Count != 0 || tabs.Count != 0) Shutdown(); return; }
            // Losing the player or the canvas tears the whole panel down, not only hides it. The
            // next Show rebuilds it.
            if (!Player.LocalPlayer || !Player.LocalPlayer.IsClientInitialized || !canvasOwner || CurrentCanvas() != canvasOwner) { Shutdown(); return; }
            if (!Open) return;
            Player player = Player.LocalPlayer;
            // Closes on death, pause, open chat, a missing station, a distance over 6 units from
            // the station, or Escape pressed this frame.
            if (!player || player.Vitals.Health <= 0 || PauseManager.IsPaused || ChatManager.IsTyping || !LuminousWorkbench.Station || Vector3.Distance(player.Transform.position, LuminousWorkbench.Station.position) > 6f || (UnityEngine.InputSystem.Keyboard.current != null && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame))
            {
                Close();
                return;
            }
            if (Time.unscaledTime < refresh) return;
            // Throttles redraws to about five per second; button handlers call Render directly, so
            // clicks still update at once.
            refresh = Time.unscaledTime + 0.2f;
            Render();
        }

        /// <summary>
        /// Anchors and pivot are centred, so each position is an offset from the parent's centre in
        /// pixels.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        private static TextMeshProUGUI Text(Transform parent, string name, Vector2 pos, Vector2 size, int points)
        {
            // Uses the font captured in Build, so it must only be called after font is set.
            TextMeshProUGUI label = Rect(name, parent, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = font;
            label.fontSize = points;
            label.color = new Color(.87f, .96f, .96f);
            label.raycastTarget = false;
            label.alignment = TextAlignmentOptions.TopLeft;
            return label;
        }

        private static Button Button(Transform parent, string name, Vector2 pos, Vector2 size, Action click, out TextMeshProUGUI label)
        {
            RectTransform rect = Rect(name, parent, pos, size);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(.07f, .21f, .25f);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // The lambda wraps the Action so each button invokes its own captured handler.
            button.onClick.AddListener(() => click());
            // The label is inset 10 px on each side and 4 px top and bottom.
            label = Text(rect, "Label", Vector2.zero, size - new Vector2(20f, 8f), 17);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            return button;
        }

        private static void Build()
        {
            // Clears any previous panel first, which also resets tab, pages, selection and
            // Message.
            Shutdown();
            PlayerUI ui = (PlayerUI)AccessTools.Field(typeof(PlayerUI), "_instance").GetValue(null);
            if (!ui) return;
            CanvasGroup owner = FaunaPack.Read<CanvasGroup>(ui, "_mainCanvas");
            // Borrows the first font found on any TextMeshPro child of the game UI, including
            // inactive ones. Without one, nothing is built.
            TextMeshProUGUI sample = ui.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(x => x.font);
            if (!owner || !sample) return;
            font = sample.font;
            canvasOwner = owner;
            // A 1120×690 panel centred on the canvas; every other element is placed relative to
            // its centre.
            root = Rect("JALTANIX Weapon Workbench", owner.transform, Vector2.zero, new Vector2(1120f, 690f)).gameObject;
            root.AddComponent<Image>().color = new Color(.018f, .055f, .075f, .985f);
            title = Text(root.transform, "Title", new Vector2(-40f, 292f), new Vector2(1000f, 56f), 28);
            Button(root.transform, "Close", new Vector2(514f, 306f), new Vector2(50f, 40f), Close, out TextMeshProUGUI closeLabel);
            closeLabel.text = "×";
            for (int i = 0; i < 3; i++)
            {
                // Copies the loop variable so each closure keeps its own tab number.
                int index = i;
                // Switching tab returns to the first page and drops the selection, because the old
                // selection belongs to another list.
                tabs.Add(Button(root.transform, "Tab " + i, new Vector2(-365 + i * 365, 232f), new Vector2(350f, 46f), () => { tab = index; page = 0; selected = null; Render(); }, out TextMeshProUGUI label));
                tabLabels.Add(label);
            }
            for (int i = 0; i < 9; i++)
            {
                int index = i;
                // Nine rows spaced 43 px apart run from y 171 down to y −173. A row passes its
                // slot index, and Select adds the page offset.
                rows.Add(Button(root.transform, "Recipe " + i, new Vector2(-356f, 171f - i * 43f), new Vector2(366f, 38f), () => Select(index), out TextMeshProUGUI label));
                labels.Add(label);
            }
            details = Text(root.transform, "Recipe detail", new Vector2(22f, 26f), new Vector2(354f, 330f), 17);
            inventory = Text(root.transform, "Components inventory", new Vector2(374f, 2f), new Vector2(320f, 414f), 15);
            craft = Button(root.transform, "Assemble", new Vector2(12f, -199f), new Vector2(320f, 44f), () => { if (selected != null) LuminousWorkbench.Request(1, selected.Key); }, out craftLabel);
            pageLabel = Text(root.transform, "Page", new Vector2(-342f, -235f), new Vector2(190f, 24f), 15);
            Button(root.transform, "Previous", new Vector2(-510f, -239f), new Vector2(50f, 32f), () => { page = Math.Max(0, page - 1); Render(); }, out TextMeshProUGUI previousLabel);
            previousLabel.text = "‹";
            // Next has no upper bound here. Render clamps page to the last page holding items.
            Button(root.transform, "Next", new Vector2(-197f, -239f), new Vector2(50f, 32f), () => { page++; Render(); }, out TextMeshProUGUI nextLabel);
            nextLabel.text = "›";
            Button(root.transform, "Previous inventory", new Vector2(242f, -239f), new Vector2(40f, 32f), () => { inventoryPage = Math.Max(0, inventoryPage - 1); Render(); }, out TextMeshProUGUI inventoryPrevious);
            inventoryPrevious.text = "‹";
            Button(root.transform, "Next inventory", new Vector2(510f, -239f), new Vector2(40f, 32f), () => { inventoryPage++; Render(); }, out TextMeshProUGUI inventoryNext);
            inventoryNext.text = "›";
            inventoryPageLabel = Text(root.transform, "Inventory page", new Vector2(376f, -235f), new Vector2(210f, 24f), 15);
            status = Text(root.transform, "Status", new Vector2(0f, -293f), new Vector2(1050f, 55f), 16);
            // Built hidden; Show makes it visible.
            root.SetActive(false);
        }

        private static LuminousRecipe[] Current()
            => LuminousRecipes.All.Where(r => r.Tab == tab && TempestRecipes.Visible(r)).ToArray();

        private static void Select(int index)
        {
            LuminousRecipe[] recipes = Current();
            // Turns a slot into a list position: page 1, slot 2 gives item 11.
            int item = page * 9 + index;
            if (item < recipes.Length) { selected = recipes[item]; Render(); return; }
            if (tab == 1)
            {
                // On tab 1, buyable materials follow the recipes. With 10 recipes, item 11 is
                // buyable material 1, so a click sends a purchase request and does not select
                // anything.
                int material = item - recipes.Length;
                LuminousMaterial[] buyable = LuminousRecipes.Materials.Where(m => m.Price > 0).ToArray();
                if (material >= 0 && material < buyable.Length) LuminousWorkbench.Request(2, buyable[material].Key);
            }
        }

        private static void Render()
        {
            LuminousInventory data = LuminousWorkbench.ClientInventory;
            LuminousProgress progress = LuminousWorkbench.Progress(null);
            LuminousRecipe[] recipes = Current();
            // Only tab 1 appends materials with a positive price.
            LuminousMaterial[] buyable = tab == 1 ? LuminousRecipes.Materials.Where(m => m.Price > 0).ToArray() : new LuminousMaterial[0];
            int items = recipes.Length + buyable.Length;
            // With 19 items the highest page is (19−1)/9 = 2. With no items the page stays 0.
            page = Mathf.Clamp(page, 0, Math.Max(0, (items - 1) / 9));
            title.text = T("Оружейный верстак", "Weapon Workbench") + "  /  " + (TempestRecipes.Here ? T("Иона — Крепость Бури", "Iona — Tempest Citadel") : T("Мара «Клёпка»", "Mara “Rivet”"));
            string[] names = { T("РАЗОБРАТЬ", "DISASSEMBLE"), T("КОМПОНЕНТЫ", "COMPONENTS"), T("ОРУЖИЕ / СНАРЯЖЕНИЕ", "WEAPONS / EQUIPMENT") };
            for (int t = 0; t < 3; t++)
            {
                tabLabels[t].text = names[t];
                tabs[t].image.color = t == tab ? new Color(.14f, .39f, .42f) : new Color(.07f, .17f, .22f);
            }
            for (int i = 0; i < 9; i++)
            {
                int item = page * 9 + i;
                // Slots past the end of the list are hidden rather than left blank.
                rows[i].gameObject.SetActive(item < items);
                if (item >= items) continue;
                if (item < recipes.Length)
                {
                    LuminousRecipe recipe = recipes[item];
                    bool available = LuminousWorkbench.RecipeAvailable(progress, recipe);
                    // Recipes that are not yet available are marked with a leading ◇ and stay
                    // listed.
                    labels[i].text = (available ? "" : "◇ ") + recipe.Name;
                    rows[i].image.color = selected == recipe ? new Color(.23f, .36f, .43f) : new Color(.07f, .21f, .25f);
                }
                else
                {
                    LuminousMaterial material = buyable[item - recipes.Length];
                    // The price is divided as an integer, so 2500 shows as "$2k" and 999 as "$0k".
                    labels[i].text = T("Купить: ", "Buy: ") + material.Name + "  $" + (material.Price / 1000) + "k";
                    rows[i].image.color = new Color(.22f, .17f, .25f);
                }
            }
            // Ceiling division: 19 items give (19+8)/9 = 3 pages. An empty list still shows 1
            // page.
            pageLabel.text = T("Страница ", "Page ") + (page + 1) + " / " + Math.Max(1, (items + 8) / 9);
            // Lists only materials the client holds, at 18 lines per page: 19 materials give
            // (19+17)/18 = 2 pages.
            LuminousMaterial[] inventoryRows = LuminousRecipes.Materials.Where(m => data.Count(m.Key) > 0).ToArray();
            int inventoryPages = Math.Max(1, (inventoryRows.Length + 17) / 18);
            inventoryPage = Mathf.Clamp(inventoryPage, 0, inventoryPages - 1);
            int start = inventoryPage * 18;
            inventoryPageLabel.text = T("Запас ", "Stock ") + (inventoryPage + 1) + " / " + inventoryPages;
            inventory.text = T("КОМПОНЕНТЫ В ЗАПАСЕ\n\n", "STORED COMPONENTS\n\n") + string.Join("\n", inventoryRows.Skip(start).Take(18).Select(m => m.Name + "  ×" + data.Count(m.Key)).ToArray());
            // The assemble button is shown only while a recipe is selected.
            craft.gameObject.SetActive(selected != null);
            if (selected == null) details.text = T("Выбери предмет или рецепт.\n\nДетали из разборки хранятся здесь. Их можно использовать в следующих сборках.\n\nПокупные компоненты — в конце списка компонентов.", "Choose an item or recipe.\n\nRecovered parts are stored here and can be reused in later assemblies.\n\nPurchased components are at the end of the components list.");
            else
            {
                bool available = LuminousWorkbench.RecipeAvailable(progress, selected);
                details.text = selected.Name + "\n\n";
                // A recipe with an input item is a disassembly, so the panel shows what it yields.
                // Other recipes list each input as held / needed, green when enough is held and
                // red otherwise.
                if (selected.InputItem != 0) details.text += T("Разобрать: ", "Disassemble: ") + TempestRecipes.ItemName(selected.InputItem) + " ×1\n\n" + T("Получится:\n", "Produces:\n") + string.Join("\n", LuminousRecipe.Parse(selected.Output).Select(p => LuminousRecipes.ByMaterial[p.Key].Name + " ×" + p.Value).ToArray());
                else details.text += string.Join("\n", selected.Inputs.Select(p => (data.Count(p.Key) >= p.Value ? "<color=#9FECCB>" : "<color=#F2A1AB>") + LuminousRecipes.ByMaterial[p.Key].Name + " " + data.Count(p.Key) + " / " + p.Value + "</color>").ToArray());
                // Two specific armour recipe keys add their armour stats and a note on wear.
                if (selected.Key == "i9_armor_iii") details.text += "\n" + JaltanixPlayerEquipment.ArmorStatsLabel(3) + "\n" + T("Процент износа сохраняется.", "Wear percentage is preserved.");
                if (selected.Key == "armor_ii") details.text += "\n" + T("Надетый бронежилет I → II", "Equipped Body Armor I → II") + "\n" + JaltanixPlayerEquipment.ArmorStatsLabel(2) + "\n" + T("Процент износа сохраняется.", "Wear percentage is preserved.");
                details.text += "\n\n" + T("Работа: $", "Assembly: $") + selected.Fee.ToString("N0");
                // New Tempest recipes show their own gate hint. Others point to Mara's quests.
                if (!available) details.text += "\n" + (TempestRecipes.IsNew(selected) ? TempestRecipes.GateHint(selected) : T("Рецепт откроется по заданиям Мары.", "Mara's quests unlock this recipe."));
                // Assembling needs both an unlocked recipe and enough for LuminousRecipes.CanPay.
                craft.interactable = available && LuminousRecipes.CanPay(data, selected);
                // The button label follows the recipe's own tab, with tab 0 meaning disassemble.
                craftLabel.text = selected.Tab == 0 ? T("Разобрать", "Disassemble") : T("Собрать", "Assemble");
            }
            // The NPC line depends on TempestRecipes.Here and is shown only while Message is
            // empty.
            status.text = string.IsNullOrEmpty(Message) ? (TempestRecipes.Here ? T("Иона: «Сначала просуши контакты. Потом спорь с молнией».     Esc — закрыть", "Iona: “Dry the contacts first. Argue with lightning later.”     Esc — close") : T("Мара: «Острые края — это не брак. Это характер».     Esc — закрыть", "Mara: “Sharp edges aren't a defect. They're character.”     Esc — close")) : Message;
        }

        internal static void Shutdown()
        {
            // Closes before destroying so the mouse is given back while the panel is still marked
            // open.
            Close();
            if (root) UnityEngine.Object.Destroy(root);
            root = null;
            canvasOwner = null;
            font = null;
            // Clearing the lists lets Tick's stale-reference check see that nothing remains built.
            rows.Clear(); labels.Clear(); tabs.Clear(); tabLabels.Clear();
            craftLabel = null; inventoryPageLabel = null; pageLabel = null; status = null;
            inventory = details = title = null; craft = null; selected = null;
            inventoryPage = page = tab = 0;
            refresh = 0f;
            Message = "";
        }
    }
}
