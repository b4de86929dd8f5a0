/*
 * Adds a five-step coach card to the scene's VoxelHud object at each scene load, and gives menu
 * buttons a procedurally painted stone skin. The coach does not follow a fixed script: while
 * active it re-reads play state about ten times a second and whenever a wave completes. That state
 * is wave number and phase, the registered buildings, the affordability of shop offers and any
 * open overlays. From it the coach picks the current step, its text and where the card sits. The
 * card's action button calls into the shop, wave manager or upgrade HUD for that step.
 * MenuButtonSkin is independent: it lazily builds one shared texture and wires per-button hover,
 * press and focus tinting.
 */
using Fortress.Buildings;
using Fortress.Core;
using Fortress.RNG;
using Fortress.Voxel;
using Fortress.Waves;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Fortress.UI
{
	/// <summary>Small resumable first-run coach; steps unlock from real play state.</summary>
	[DefaultExecutionOrder(600)]
	public sealed class FortressTutorial : MonoBehaviour
	{
		/// <summary>
		/// PlayerPrefs flag that Finish sets to 1. BeginFirstRun starts only while it is still 0,
		/// so skipping or completing the tutorial suppresses automatic starts.
		/// </summary>
		const string SeenKey = "fortress.tutorial.v1";
		VisualElement root, card, marker;
		Label title, body;
		Button action;
		BuildingShop shop;
		WaveManager waves;
		RunEconomy economy;
		/// <summary>
		/// Wave number at Begin. Completed ignores completions numbered below it; starting during
		/// wave 3 lets completion of wave 3 or later advance to step 4.
		/// </summary>
		int completedAtStart;
		/// <summary>
		/// Next unscaled time at which Update may refresh. Unscaled time keeps polling going while
		/// the game is paused or sped up.
		/// </summary>
		float refreshAt;
		/// <summary>
		/// Element ids looked up under root; while any of them computes to display Flex the card is
		/// hidden.
		/// </summary>
		readonly string[] modals = { "main-menu-overlay", "survivor-overlay", "forge-overlay", "perk-overlay", "arsenal-overlay" };

		public static FortressTutorial Instance { get; private set; }
		public bool IsActive { get; private set; }
		public int Step { get; private set; }

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Boot() { SceneManager.sceneLoaded -= Loaded; SceneManager.sceneLoaded += Loaded; Install(); }
		static void Loaded(Scene scene, LoadSceneMode mode) { Install(); }
		static void Install()
		{
			var hud = FindAnyObjectByType<VoxelHud>();
			// The coach lives on the HUD object, so the GetComponent calls for UIDocument and
			// SurvivorUpgradeHud look at that same object.
			if (hud != null && hud.GetComponent<FortressTutorial>() == null) hud.gameObject.AddComponent<FortressTutorial>();
		}

		void Start()
		{
			Instance = this;
			root = GetComponent<UIDocument>()?.rootVisualElement;
			shop = FindAnyObjectByType<BuildingShop>();
			waves = FindAnyObjectByType<WaveManager>();
			economy = FindAnyObjectByType<RunEconomy>();
			// Without a UI root, shop or wave manager the component disables itself and card stays
			// null, which makes Begin a no-op. Economy may be null; Refresh checks it.
			if (root is null || shop == null || waves == null) { enabled = false; return; }

			card = new VisualElement { name = "tutorial-card", pickingMode = PickingMode.Position };
			card.style.position = Position.Absolute; card.style.width = 290;
			card.style.backgroundColor = new StyleColor(new Color(.055f, .11f, .14f, .97f));
			card.style.paddingLeft = card.style.paddingRight = 14; card.style.paddingTop = card.style.paddingBottom = 12;
			card.style.borderLeftWidth = 3; card.style.borderLeftColor = new StyleColor(new Color(.94f, .76f, .45f));
			card.style.borderTopRightRadius = card.style.borderBottomRightRadius = 10;
			title = new Label { name = "tutorial-title" }; title.style.fontSize = 14; title.style.unityFontStyleAndWeight = FontStyle.Bold; title.style.color = new StyleColor(new Color(.97f, .82f, .55f));
			body = new Label { name = "tutorial-body" }; body.style.fontSize = 12; body.style.whiteSpace = WhiteSpace.Normal; body.style.color = new StyleColor(new Color(.87f, .92f, .92f)); body.style.marginTop = 6; body.style.marginBottom = 8;
			card.Add(title); card.Add(body);
			var row = new VisualElement(); row.style.flexDirection = FlexDirection.Row;
			action = new Button(Act) { name = "tutorial-action" }; action.style.flexGrow = 1;
			StyleButton(action);
			var skip = new Button(Skip) { name = "tutorial-skip", text = "Пропустить" }; StyleButton(skip); skip.style.marginLeft = 6;
			row.Add(action); row.Add(skip); card.Add(row);
			root.Add(card);
			marker = new Label("↓") { name = "tutorial-target", pickingMode = PickingMode.Ignore };
			marker.style.position = Position.Absolute; marker.style.fontSize = 32; marker.style.color = new StyleColor(new Color(1, .8f, .35f));
			root.Add(marker);
			card.style.display = marker.style.display = DisplayStyle.None;
			waves.WaveCompleted += Completed;
		}

		static void StyleButton(Button button)
		{
			button.style.minHeight = 40; button.style.fontSize = 11; button.style.whiteSpace = WhiteSpace.Normal;
			button.style.backgroundColor = new StyleColor(new Color(.17f, .28f, .31f)); button.style.color = new StyleColor(Color.white);
			button.style.borderTopWidth = button.style.borderBottomWidth = button.style.borderLeftWidth = button.style.borderRightWidth = 0;
		}

		public void BeginFirstRun() { if (PlayerPrefs.GetInt(SeenKey, 0) == 0) Begin(); }
		public void BeginFromMenu()
		{
			// A main menu can veto the start by returning false; with no menu present the tutorial
			// begins directly.
			if (FortressMainMenu.Instance != null && !FortressMainMenu.Instance.PrepareTutorial()) return;
			Begin();
		}

		void Begin()
		{
			if (card is null) return;
			IsActive = true;
			// Wave 0 gives step 0; a later wave still preparing gives step 2, otherwise 3. Refresh
			// then refines steps below 3.
			Step = waves.WaveNumber > 0 ? waves.Phase == WavePhase.Preparing ? 2 : 3 : 0;
			completedAtStart = waves.WaveNumber;
			Refresh();
		}
		public void Skip() { Finish(); }
		void Finish()
		{
			IsActive = false;
			card.style.display = marker.style.display = DisplayStyle.None;
			// Saved immediately so the seen flag persists even if the app quits right after.
			PlayerPrefs.SetInt(SeenKey, 1); PlayerPrefs.Save();
		}
		/// <summary>
		/// Wave 0 never counts, and older waves are filtered by completedAtStart.
		/// </summary>
		void Completed(int number) { if (IsActive && number >= completedAtStart && number > 0) { Step = 4; Refresh(); } }

		void Update()
		{
			if (!IsActive || Time.unscaledTime < refreshAt) return;
			refreshAt = Time.unscaledTime + .1f;
			Refresh();
		}

		void Refresh()
		{
			if (!IsActive) return;
			// Game over or victory ends the tutorial and marks it seen.
			if (GameManager.Instance.State == GameState.GameOver || GameManager.Instance.State == GameState.Victory) { Finish(); return; }
			Building startingStone = null; bool stacked = false, cannon = false;
			// One pass collects whether any cannon exists, the first wall found, and whether any
			// cannon sits above ground level (HeightLevel above 0).
			foreach (var building in BuildingRegistry.Buildings)
			{
				if (building == null || !building.TryGetComponent(out VoxelBuilding voxel)) continue;
				if (voxel.kind == VoxelBuildingKind.Cannon) cannon = true;
				if (voxel.kind == VoxelBuildingKind.Wall && startingStone == null) startingStone = building;
				if (voxel.kind == VoxelBuildingKind.Cannon && building.TryGetComponent(out BuildingStackMember member) && member.HeightLevel > 0) stacked = true;
			}
			// Once waves have started, early steps jump to 2 or 3 by phase; steps 3 and 4 are
			// never moved back here.
			if (Step < 3 && waves.WaveNumber > 0) Step = waves.Phase == WavePhase.Preparing ? 2 : 3;
			else if (Step < 3)
			{
				// Before any wave: a stacked cannon gives 2, a wall gives 1, otherwise 0.
				Step = stacked ? 2 : (startingStone != null ? 1 : 0);
				// Skips ahead when a cannon already exists but the player cannot pay for this
				// step's shop slot (slot 0 on step 0, slot 1 on step 1). For example, on step 1
				// with a ground cannon and too little metal for offer 1, the step becomes 2.
				if (Step < 2 && cannon && economy != null && !economy.CanAfford(shop.GetOffer(Step != 0 ? 1 : 0).Price)) Step = 2;
			}
			// Step 4 ends the tutorial as soon as the upgrade HUD is open.
			if (Step == 4 && (GetComponent<SurvivorUpgradeHud>()?.IsOpen ?? false)) { Finish(); return; }
			bool modal = false;
			// Checks resolvedStyle, the computed value, so overlays shown through stylesheets are
			// detected too.
			foreach (var id in modals) { var v = root.Q(id); if (v != null && v.resolvedStyle.display == DisplayStyle.Flex) modal = true; }
			card.style.display = modal ? DisplayStyle.None : DisplayStyle.Flex;
			// Portrait anchors the card 250 above the bottom at root width minus 24 (at least
			// 240). For example, a root 1080 wide gives 1056. Landscape pins it 176 from the top,
			// or 112 when the screen is under 500 tall.
			bool portrait = Screen.width < Screen.height, landscapeShort = !portrait && Screen.height < 500;
			card.style.left = portrait ? 12 : 20; card.style.top = portrait ? new StyleLength(StyleKeyword.Auto) : new StyleLength(landscapeShort ? 112 : 176);
			card.style.bottom = portrait ? new StyleLength(250f) : new StyleLength(StyleKeyword.Auto);
			card.style.paddingTop = card.style.paddingBottom = landscapeShort ? 8 : 12;
			body.style.fontSize = landscapeShort ? 11 : 12;
			card.style.width = portrait ? Mathf.Max(240f, root.resolvedStyle.width - 24f) : 290;
			title.text = $"ПЕРВЫЙ РУБЕЖ · {Step + 1}/5";
			switch (Step)
			{
				case 0: body.text = "Выбери стену и поставь её на свободную клетку рядом с цитаделью. Она примет первые укусы."; action.text = "Выбрать стену"; break;
				case 1: body.text = "Выбери пушку и нажми на стену со стрелкой. Если опора разрушится, пушка сломается. Между волнами её можно починить за лом в арсенале."; action.text = "Выбрать пушку"; break;
				case 2: body.text = stacked ? "Батарея готова. Запусти волну: пушки стреляют сами. Строить можно и во время боя." : "Запусти волну, чтобы заработать металл. Наземные пушки могут кусать — позже добавь защищённые позиции."; action.text = "Начать волну"; break;
				case 3: body.text = "Отбей волну. Следи за опорами; ×2 ускоряет бой. Две пушки одной стихии и уровня можно объединить в арсенале."; action.text = "Продолжить бой"; break;
				default: body.text = "Магазин выдаёт случайные улучшения за металл. Рост арсенала открывает новые области. Открой улучшения — дальше твоя стратегия."; action.text = "Улучшения"; break;
			}
			bool paused = GameManager.Instance.State == GameState.Paused;
			if (paused) action.text = "Продолжить игру";
			// During step 3 there is nothing to press, so the button hides unless paused, when it
			// becomes a resume button.
			action.style.display = Step == 3 && !paused ? DisplayStyle.None : DisplayStyle.Flex; action.SetEnabled(true);
			marker.style.display = DisplayStyle.None;
			// The arrow appears only on step 1, over the first wall found, with no overlay open.
			if (!modal && Step == 1 && startingStone != null && Camera.main != null && root.panel != null)
			{
				var world = Camera.main.WorldToScreenPoint(startingStone.transform.position + Vector3.up * 2f);
				// Positive z means the point is in front of the camera; points behind it would
				// project to misleading positions.
				if (world.z > 0)
				{
					// Screen y grows upward and panel y downward, hence the flip. The -10/-30
					// offsets place the arrow's tip just above the point.
					var local = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(world.x, Screen.height - world.y));
					marker.style.left = local.x - 10; marker.style.top = local.y - 30;
					marker.style.display = DisplayStyle.Flex;
				}
			}
		}

		void Act()
		{
			// While paused the button only unpauses, whatever the step.
			if (GameManager.Instance.State == GameState.Paused) { GameManager.Instance.SetPaused(false); Refresh(); return; }
			// Slot 0 is treated as the wall and slot 1 as the cannon, matching the offers checked
			// in Refresh; step 3 has no action.
			if (Step == 0) shop.SelectSlot(0);
			else if (Step == 1) shop.SelectSlot(1);
			else if (Step == 2) waves.StartNextWaveNow();
			else if (Step == 4) GetComponent<SurvivorUpgradeHud>()?.Open();
			// Refreshing now updates the card without waiting for the next poll.
			Refresh();
		}

		void OnDestroy()
		{
			if (waves != null) waves.WaveCompleted -= Completed;
			// Only clears the singleton if another instance has not replaced it.
			if (Instance == this) Instance = null;
		}
	}

	/// <summary>Painted stone UI plates; the existing VisualElements keep all game actions.</summary>
	public static class MenuButtonSkin
	{
		/// <summary>
		/// Created once on first use and shared by every skinned button; HideAndDontSave keeps it
		/// out of the hierarchy and out of saving.
		/// </summary>
		static Texture2D plate;
		static Texture2D Plate
		{
			get
			{
				if (plate != null) return plate;
				plate = new Texture2D(192, 64, TextureFormat.RGBA32, false) { name = "Fortress menu · cut stone", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
				var pixels = new Color32[192 * 64];
				for (int y = 0; y < 64; y++) for (int x = 0; x < 192; x++)
				{
					// Brick layout: 16-pixel rows, 32-pixel blocks, with every other row shifted
					// 16 pixels, giving four courses of staggered blocks.
					int row = y / 16, joint = (x + (row % 2) * 16) / 32;
					// Each block gets a fixed brightness offset of 0 to 0.024 from its row and
					// block index.
					float rough = ((joint * 13 + row * 7) % 5) * .006f;
					// Bit-mixing x and y with large multipliers gives per-pixel grain of 0 to 7
					// steps, adding up to 0.014.
					int hash = (x * 73856093 ^ y * 19349663) & 7;
					// Brightness rises by up to 0.055 with y; Unity stores row 0 at the bottom, so
					// higher rows appear toward the top.
					float v = .88f + .055f * y / 64f + rough + hash * .002f;
					// Darker lines on each row's first pixel and each block boundary act as
					// mortar.
					if (y % 16 == 0) v -= .025f;
					if ((x + (row % 2) * 16) % 32 == 0) v -= .02f;
					// Pixels are grey so the button's tint colour alone sets the hue.
					byte b = (byte)(Mathf.Clamp01(v) * 255);
					pixels[y * 192 + x] = new Color32(b, b, b, 255);
				}
				// No mipmaps are generated, and the CPU copy is released once uploaded.
				plate.SetPixels32(pixels); plate.Apply(false, true); return plate;
			}
		}

		/// <summary>
		/// Primary buttons get the warm gold palette, others the dark teal one. Each call captures
		/// its own hover, press and focus flags in the closures below.
		/// </summary>
		public static void Apply(Button button, bool primary = false)
		{
			var normal = primary ? new Color(.95f, .77f, .43f) : new Color(.18f, .28f, .32f);
			var hover = primary ? new Color(1f, .86f, .57f) : new Color(.23f, .37f, .40f);
			var pressed = primary ? new Color(.79f, .62f, .31f) : new Color(.13f, .23f, .27f);
			var edge = primary ? new Color(.98f, .87f, .63f) : new Color(.36f, .49f, .51f);
			button.style.backgroundImage = new StyleBackground(Plate);
			button.style.backgroundColor = normal;
			button.style.unityBackgroundImageTintColor = normal;
			button.style.color = primary ? new Color(.13f, .18f, .18f) : new Color(.94f, .96f, .94f);
			button.style.unityFontStyleAndWeight = FontStyle.Bold;
			button.style.borderTopLeftRadius = button.style.borderBottomRightRadius = 10;
			button.style.borderTopRightRadius = button.style.borderBottomLeftRadius = 4;
			button.style.borderLeftWidth = button.style.borderRightWidth = 1; button.style.borderTopWidth = 1; button.style.borderBottomWidth = 3;
			// A 3-pixel bottom border, darkened toward black, with a lighter top edge, gives a
			// raised bevel.
			button.style.borderTopColor = edge; button.style.borderLeftColor = button.style.borderRightColor = Color.Lerp(normal, edge, .35f); button.style.borderBottomColor = Color.Lerp(normal, Color.black, .48f);
			button.style.paddingLeft = button.style.paddingRight = 12;
			bool inside = false, down = false, focused = false;
			void Sync()
			{
				// Pressed outranks hover or focus, which outrank normal.
				var tint = down ? pressed : inside || focused ? hover : normal;
				button.style.unityBackgroundImageTintColor = tint;
				button.style.borderTopColor = inside || focused ? new Color(.67f, .91f, .81f) : edge;
			}
			button.RegisterCallback<PointerEnterEvent>(_ => { inside = true; Sync(); });
			// Leaving also clears the pressed state so a drag off the button does not stay tinted.
			button.RegisterCallback<PointerLeaveEvent>(_ => { inside = down = false; Sync(); });
			button.RegisterCallback<PointerDownEvent>(_ => { down = true; Sync(); });
			button.RegisterCallback<PointerUpEvent>(_ => { down = false; Sync(); });
			button.RegisterCallback<PointerCancelEvent>(_ => { down = false; Sync(); });
			button.RegisterCallback<FocusInEvent>(_ => { focused = true; Sync(); });
			button.RegisterCallback<FocusOutEvent>(_ => { focused = down = false; Sync(); });
		}
	}
}
