/*
 * Builds and runs a full-screen overlay for browsing archived runs. It has a list page with
 * category, hidden, favourite and patron filters, sortable column heads, paging and a preview
 * pane, and a detail page for one run with tabs, a graph area, a map pane and a scrolling detail
 * view. Open first clears any existing screen, then loads every run and calls Build, which creates
 * all UI objects once, fills in missing repayment targets, fills the list and shows the list page.
 * Later state changes only toggle visibility or rebuild rows through ShowPage and RefreshList. All
 * state lives in static fields, and Close resets them to null so IsOpen turns false at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using TMPro;
namespace IxreNia;

/// <summary>
/// The archive screen, created on demand and destroyed on close.
/// </summary>
internal static partial class LogView
{
    /// <summary>
    /// Build searches for this name to remove a leftover root before it creates a new one.
    /// </summary>
    private const string RootName = "BusinessLogView";

    /// <summary>
    /// Sizes and offsets below are laid out against the scaler's 1920x1080 reference resolution,
    /// not raw screen pixels.
    /// </summary>
    private const int Font = 22;
    private const int SmallFont = 20;
    private const int RowHeight = 40;
    private const int IconSize = 30;
    private const float DateWidth = 70f;
    private const float NumberColumn = 90f;
    private const float DifficultyWidth = 190f;
    private const float ColumnGap = 28f;
    /// <summary>
    /// Top edge of the stat tab row, the map pane and the detail scroll on the detail page.
    /// </summary>
    private const float ContentTop = 160f;
    /// <summary>
    /// Top edge of the graph area, one row below ContentTop.
    /// </summary>
    private const float StatTop = 204f;
    private const float GraphLeft = 988f;
    private const float GraphHeight = 600f;
    private const float NumberWidth = 130f;
    private const float CraftCountWidth = 90f;
    private const float CraftItemWidth = 250f;
    private const float CraftYieldWidth = 96f;
    private const float CraftIngredientWidth = 96f;
    private const float CraftRecipeWidth = 430f;
    private const float CraftTimeWidth = 90f;
    private const float CraftTotalWidth = 120f;
    private const float PlateTextWidth = 296f;
    private const float ArtWidth = 312f;
    private const float ArtHeight = 142f;

    private const string EyeDropsGuid = "valrotra.lwfeyedrops";
    internal const string MapSuffix = ".map.gz";
    private const float CellSize = 28f;
    private const float IconMinCell = 20f;
    private const float PlayInterval = 0.7f;
    private const int PactBoxRows = 12;
    private const int PactBoxAhead = 4;
    private const float SeekWidth = 460f;

    private const int InfoFont = 18;
    private const int InfoIcon = 26;
    internal const string TaxSuffix = ".tax.txt";
    private const string FixedCostTag = "RepaymentLoseCash";
    private const string TaxHitItem = "Pickaxe";
    private const string TaxConveyorItem = "Summon-Conveyor";
    private const int TaxResourceSlots = 2;
    private const float TaxNumberWidth = 120f;
    private const float TaxRightPad = 520f;
    private const int TaxSubFont = 19;
    private const int TaxSubIcon = 26;
    private const float PreviewWidth = 640f;
    private const int PreviewIcon = 52;
    private const int MaxPatronFilter = 3;
    /// <summary>
    /// Rows per list page: 250 shown runs give three pages, and the last page holds 50.
    /// </summary>
    private const int PageSize = 100;
    private const int FigureHeight = 128;
    private const int HeadSize = 96;

    /// <summary>
    /// Non-null exactly while the screen exists; IsOpen and OnEscape read it.
    /// </summary>
    private static GameObject _root;
    private static TMP_FontAsset _font;
    private static RectTransform _detail;
    private static ScrollRect _detailScroll;
    private static RectTransform _graphArea;
    private static RectTransform _tabRow;
    private static GameObject _title;
    private static GameObject _back;
    private static GameObject _listFrame;
    /// <summary>
    /// Zero is the list page and any other value is the detail page; OnEscape treats only 1 as the
    /// detail page.
    /// </summary>
    private static int _page;
    private static bool _hasGraph;
    private static Image _selectedRow;

    /// <summary>
    /// The runs loaded by Open. FillMissingTargets changes the entries in place, and RefreshList
    /// filters and sorts a copy of this list.
    /// </summary>
    private static List<RunSummary> _runs;
    private static RectTransform _filterRow;
    private static RectTransform _headRow;
    private static RectTransform _list;

    /// <summary>
    /// Set through the sort heads: 0 sorts by sequence, 1 by difficulty, 2 by elapsed time, 3 by
    /// repayments and 4 by mission, matching the ids given in RefreshList.
    /// </summary>
    private static int _sortColumn;
    private static bool _sortAscending;

    private static TextMeshProUGUI _ruler;

    private static RunSummary _run;
    private static JObject _json;
    private static int _tab;
    private static int _statTab;
    private static RectTransform _summaryRow;
    private static RectTransform _statTabRow;
    private static TextMeshProUGUI _resultTitle;
    private static List<MapShot> _mapShots;
    private static int _mapStep;
    private static bool _mapPlaying;
    private static float _mapPlayNext;
    private static RectTransform _mapPane;
    private static RectTransform _mapContent;
    private static RectTransform _mapFrame;
    private static RectTransform _mapFrameContent;
    private static float _mapScale;
    private static Vector2 _mapPosition;

    private static bool _pactBoxFolded;
    private static RectTransform _seekTrack;
    private static bool _seekDragging;

    private static string _taxSlotsFor;
    private static RectTransform _preview;
    private static RunSummary _previewRun;
    private static HashSet<string> _hidden;
    private static HashSet<string> _favorites;
    /// <summary>
    /// Clamped on every refresh so the page stays valid when a filter shrinks the list.
    /// </summary>
    private static int _listPage;
    private static bool _figureFailLogged;

    internal static bool IsOpen => _root != null;

    /// <summary>
    /// Returns null while the screen is closed or the graph area is hidden, so callers can treat
    /// null as nothing to draw into.
    /// </summary>
    internal static RectTransform GraphArea =>
        _graphArea != null && _graphArea.gameObject.activeInHierarchy ? _graphArea : null;

    internal static void Close()
    {
        // Destroy only takes effect at the end of the frame, but the fields are reset right away
        // so IsOpen reports false at once.
        if (_root != null)
        {
            UnityEngine.Object.Destroy(_root);
        }
        _root = null;
        _detail = null;
        _detailScroll = null;
        _graphArea = null;
        _tabRow = null;
        _mapPane = null;
        _title = null;
        _back = null;
        _listFrame = null;
        _summaryRow = null;
        _statTabRow = null;
        _resultTitle = null;
        _selectedRow = null;
        _preview = null;
        _previewRun = null;
        DialogueFaceMisses.Clear();
        _filterRow = null;
        _headRow = null;
        _list = null;
    }

    internal static void Open()
    {
        // Clearing first means a second Open replaces the screen instead of stacking a second
        // canvas.
        Close();
        try
        {
            // A failure in loading or in Build lands in the catch below.
            List<RunSummary> runs = RunData.LoadAll();
            Build(runs);
            EconomyGraphPlugin.Log.LogInfo("[view] opened, runs=" + runs.Count);
        }
        catch (Exception e)
        {
            EconomyGraphPlugin.Log.LogWarning("[view] cannot open: " + e);
            // Tears down whatever Build had created before it threw, so no half-built overlay
            // stays on screen.
            Close();
        }
    }

    private static void Build(List<RunSummary> runs)
    {
        FindFont();
        // A root left from an earlier open is removed immediately rather than at frame end, so two
        // roots with this name never exist together.
        GameObject stale = GameObject.Find(RootName);
        if (stale != null)
        {
            UnityEngine.Object.DestroyImmediate(stale);
        }
        _root = new GameObject(RootName);
        Canvas canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order keeps this overlay above other overlay canvases that use lower
        // orders.
        canvas.sortingOrder = 5000;
        CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A value of 1 scales by height only: on a 2560x1440 screen every reference unit becomes
        // 1440/1080 ≈ 1.33 pixels.
        scaler.matchWidthOrHeight = 1f;
        _root.AddComponent<GraphicRaycaster>();

        RectTransform dim = Rect("Dim", _root.transform);
        Stretch(dim);
        // The stretched Image is a raycast target by default, so clicks outside the panel land on
        // this dim layer.
        dim.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);

        RectTransform panel = Rect("Panel", _root.transform);
        panel.anchorMin = new Vector2(0.5f, 0.5f);
        panel.anchorMax = new Vector2(0.5f, 0.5f);
        // A centred 1800x980 panel leaves 60 units on each side and 50 above and below at the
        // reference size.
        panel.sizeDelta = new Vector2(1800f, 980f);
        panel.gameObject.AddComponent<Image>().color = Utility.LWFApp.LWFColors.BLACK_COLOR;

        TextMeshProUGUI title = NewText(panel, StripRichText(Message("Archives")), 32, HeadColor);
        RectTransform titleRect = title.rectTransform;
        titleRect.anchorMin = new Vector2(0f, 1f);
        titleRect.anchorMax = new Vector2(0f, 1f);
        titleRect.pivot = new Vector2(0f, 1f);
        // The title and the back label share this spot; ShowPage shows only one of them at a time.
        titleRect.anchoredPosition = new Vector2(28f, -16f);
        titleRect.sizeDelta = new Vector2(600f, 44f);
        title.overflowMode = TextOverflowModes.Overflow;
        _title = title.gameObject;

        TextMeshProUGUI back = NewText(panel, StripRichText(Message("BackToList")), 26, TextColor);
        // The label itself must receive raycasts, because the Button added below uses it as its
        // target graphic.
        back.raycastTarget = true;
        RectTransform backRect = back.rectTransform;
        backRect.anchorMin = new Vector2(0f, 1f);
        backRect.anchorMax = new Vector2(0f, 1f);
        backRect.pivot = new Vector2(0f, 1f);
        backRect.anchoredPosition = new Vector2(28f, -16f);
        backRect.sizeDelta = new Vector2(280f, 44f);
        Button backButton = back.gameObject.AddComponent<Button>();
        backButton.targetGraphic = back;
        backButton.onClick.AddListener(() => ShowPage(0));
        _back = back.gameObject;

        TextMeshProUGUI close = NewText(panel, Message("Close"), 26, TextColor);
        close.alignment = TextAlignmentOptions.MidlineRight;
        close.raycastTarget = true;
        RectTransform closeRect = close.rectTransform;
        closeRect.anchorMin = new Vector2(1f, 1f);
        closeRect.anchorMax = new Vector2(1f, 1f);
        closeRect.pivot = new Vector2(1f, 1f);
        closeRect.anchoredPosition = new Vector2(-28f, -16f);
        closeRect.sizeDelta = new Vector2(200f, 44f);
        Button closeButton = close.gameObject.AddComponent<Button>();
        closeButton.targetGraphic = close;
        closeButton.onClick.AddListener(() => Close());
        _filterRow = Row(panel, RowHeight);
        // The filter row sits 72 units from the panel top and the header row 116; the list starts
        // below them at 150.
        PinRow(_filterRow, 72f, 12);
        _filterRow.GetComponent<HorizontalLayoutGroup>().spacing = 4f;

        _headRow = Row(panel, 32);
        PinRow(_headRow, 116f, 18);

        ScrollRect scrollRect;
        _list = Scroll(panel, out scrollRect);
        RectTransform listRect = scrollRect.transform as RectTransform;
        listRect.anchorMin = new Vector2(0f, 0f);
        listRect.anchorMax = new Vector2(1f, 1f);
        listRect.offsetMin = new Vector2(24f, 24f);
        // With the 1800-unit panel, the list spans 1800 − 24 − 676 = 1100 units, the width given
        // to the head and filter rows just below.
        listRect.offsetMax = new Vector2(-676f, -150f);
        _listFrame = scrollRect.gameObject;
        // PinRow set these rows to 1752 units; narrowing them to 1100 lines their columns up with
        // the list.
        _headRow.sizeDelta = new Vector2(1100f, _headRow.sizeDelta.y);
        _filterRow.sizeDelta = new Vector2(1100f, _filterRow.sizeDelta.y);

        BuildPreviewPane(panel);

        _graphArea = Rect("GraphArea", panel);
        _graphArea.anchorMin = new Vector2(0f, 1f);
        _graphArea.anchorMax = new Vector2(1f, 1f);
        // Spans from x 988 to 24 short of the right edge, and GraphHeight (600) down from StatTop
        // (204), beside the statistics.
        _graphArea.offsetMin = new Vector2(GraphLeft, -(StatTop + GraphHeight));
        _graphArea.offsetMax = new Vector2(-24f, -StatTop);
        // Stays hidden until the detail page's tab logic shows it; GraphArea returns null
        // meanwhile.
        _graphArea.gameObject.SetActive(false);

        _resultTitle = NewText(panel, "", 34, HeadColor);
        _resultTitle.alignment = TextAlignmentOptions.Center;
        _resultTitle.fontStyle = FontStyles.Bold;
        _resultTitle.overflowMode = TextOverflowModes.Overflow;
        RectTransform resultRect = _resultTitle.rectTransform;
        resultRect.anchorMin = new Vector2(0.5f, 1f);
        resultRect.anchorMax = new Vector2(0.5f, 1f);
        resultRect.pivot = new Vector2(0.5f, 1f);
        resultRect.anchoredPosition = new Vector2(0f, -12f);
        resultRect.sizeDelta = new Vector2(700f, 48f);

        _summaryRow = Row(panel, RowHeight);
        // The summary, tab and stat tab rows overlap the filter and header rows in position;
        // ShowPage never shows both sets at once.
        PinRow(_summaryRow, 64f, 6);

        _tabRow = Row(panel, RowHeight);
        PinRow(_tabRow, 112f, 6);

        _statTabRow = Row(panel, RowHeight);
        PinRow(_statTabRow, ContentTop, 6);

        _mapPane = Rect("MapPane", panel);
        _mapPane.anchorMin = new Vector2(0f, 0f);
        _mapPane.anchorMax = new Vector2(1f, 1f);
        _mapPane.offsetMin = new Vector2(24f, 24f);
        // The map pane and the detail scroll cover the same rectangle below ContentTop, so only
        // one of them should be visible at a time.
        _mapPane.offsetMax = new Vector2(-24f, -ContentTop);
        _mapPane.gameObject.SetActive(false);

        _detail = Scroll(panel, out _detailScroll);
        RectTransform detailRect = _detailScroll.transform as RectTransform;
        detailRect.anchorMin = new Vector2(0f, 0f);
        detailRect.anchorMax = new Vector2(1f, 1f);
        detailRect.offsetMin = new Vector2(24f, 24f);
        detailRect.offsetMax = new Vector2(-24f, -ContentTop);

        _runs = runs;
        // Targets are filled before the list is drawn so the repayment column can show a real
        // target where one can be found.
        FillMissingTargets(_runs);
        RefreshList();
        ShowPage(0);
    }

    /// <summary>
    /// The list page shows the title, filters, head, list and preview. Any other page hides them
    /// and leaves the detail panes to ApplyTab. On the list page the four detail panes are hidden
    /// explicitly, because ApplyTab is not called there.
    /// </summary>
    private static void ShowPage(int page)
    {
        _page = page;
        bool list = page == 0;
        _title.SetActive(list);
        _filterRow.gameObject.SetActive(list);
        _headRow.gameObject.SetActive(list);
        _listFrame.SetActive(list);
        _preview.gameObject.SetActive(list);
        _back.SetActive(!list);
        _tabRow.gameObject.SetActive(!list);
        _summaryRow.gameObject.SetActive(!list);
        _resultTitle.gameObject.SetActive(!list);
        if (list)
        {
            _statTabRow.gameObject.SetActive(false);
            _graphArea.gameObject.SetActive(false);
            _detailScroll.gameObject.SetActive(false);
            _mapPane.gameObject.SetActive(false);
        }
        else
        {
            ApplyTab();
        }
    }

    internal static void OnEscape()
    {
        if (_root == null)
        {
            return;
        }
        // Escape on the detail page returns to the list; on any other page it closes the screen.
        if (_page == 1)
        {
            ShowPage(0);
            return;
        }
        Close();
    }

    /// <summary>
    /// Pins a row to the panel's top-left, 24 units in and top units down, at full panel width less
    /// both insets (1800 − 48 = 1752). The row must carry a LayoutElement and a
    /// HorizontalLayoutGroup, or the GetComponent calls return null and this throws.
    /// </summary>
    private static void PinRow(RectTransform row, float top, int sidePadding)
    {
        row.anchorMin = new Vector2(0f, 1f);
        row.anchorMax = new Vector2(0f, 1f);
        row.pivot = new Vector2(0f, 1f);
        row.anchoredPosition = new Vector2(24f, -top);
        row.sizeDelta = new Vector2(1752f, row.GetComponent<LayoutElement>().minHeight);
        HorizontalLayoutGroup group = row.GetComponent<HorizontalLayoutGroup>();
        group.padding = new RectOffset(sidePadding, sidePadding, 0, 0);
    }

    /// <summary>
    /// Maps a run to a filter category: 0 for a victory, 1 for the DefeatTimeUp end reason, and 2
    /// for everything else. Shown turns each number into its config toggle.
    /// </summary>
    private static int Category(RunSummary run)
    {
        if (run.Result == "Victory")
        {
            return 0;
        }
        if (run.EndReason == "DefeatTimeUp")
        {
            return 1;
        }
        return 2;
    }

    private static BepInEx.Configuration.ConfigEntry<bool> Shown(int category)
    {
        if (category == 0)
        {
            return EconomyGraphPlugin.ShowCleared;
        }
        if (category == 1)
        {
            return EconomyGraphPlugin.ShowBankrupt;
        }
        return EconomyGraphPlugin.ShowAbandoned;
    }

    /// <summary>
    /// Rebuilds the filters, column heads and visible rows from scratch on every call. Columns are
    /// measured first, because the sort heads below use the widths that MeasureColumns sets.
    /// </summary>
    private static void RefreshList()
    {
        Clear(_filterRow);
        Clear(_headRow);
        Clear(_list);
        _selectedRow = null;
        MeasureColumns();
        for (int category = 0; category < CategoryKeys.Length; category++)
        {
            AddFilter(category);
        }
        // Falls back to a plain x when the font has no × glyph, so the hidden-runs toggle never
        // draws a missing-glyph box.
        bool glyph = _font != null && _font.HasCharacter('×', true, false);
        AddCheck(glyph ? "×" : "x", DimColor, EconomyGraphPlugin.ShowHidden);
        FilterDivider();
        StarToggle();
        AddPatronFilters();
        ResetFilters();
        Gap(_headRow, 30f);
        // The numbers passed here are the column ids that Compare switches on.
        AddSortHead("#", 0, NumberColumn, false);
        AddSortHead(Message("GameMode"), 4, _modeWidth, false);
        AddSortHead(Message("Difficulty"), 1, _difficultyWidth, false);
        Gap(_headRow, _resultWidth);
        AddSortHead("m:ss", 2, 66f, true);
        AddSortHead(Message("Repayment"), 3, 110f, true);
        Gap(_headRow, 150f);

        List<RunSummary> shown = new List<RunSummary>();
        for (int i = 0; i < _runs.Count; i++)
        {
            // A run is shown only if its category is enabled, it is not hidden (unless hidden runs
            // are shown), it passes the favourites-only toggle, and it passes the patron filter.
            if (!Shown(Category(_runs[i])).Value)
            {
                continue;
            }
            if (IsHidden(_runs[i]) && !EconomyGraphPlugin.ShowHidden.Value)
            {
                continue;
            }
            if (EconomyGraphPlugin.OnlyFavorites.Value && !IsFavorite(_runs[i]))
            {
                continue;
            }
            if (!HasPatrons(_runs[i]))
            {
                continue;
            }
            shown.Add(_runs[i]);
        }
        shown.Sort(Compare);
        // This is a ceiling division with at least one page: 0 runs give 1 page, 100 give 1 and
        // 101 give 2.
        int pages = Mathf.Max(1, (shown.Count + PageSize - 1) / PageSize);
        _listPage = Mathf.Clamp(_listPage, 0, pages - 1);
        if (pages > 1)
        {
            AddPager(pages);
        }
        int from = _listPage * PageSize;
        for (int i = from; i < shown.Count && i < from + PageSize; i++)
        {
            // The stripe is counted from the top of the page, so each page starts with an unshaded
            // row.
            AddListRow(_list, shown[i], (i - from) % 2 == 1);
        }
    }

    /// <summary>
    /// Compares two runs by the selected column. Missing missions count as empty strings, and the
    /// mission column compares b to a. Ties always fall back to sequence with the newest first,
    /// whatever the direction.
    /// </summary>
    private static int Compare(RunSummary a, RunSummary b)
    {
        int c;
        if (_sortColumn == 1)
        {
            c = DifficultyRank(a).CompareTo(DifficultyRank(b));
        }
        else if (_sortColumn == 2)
        {
            c = a.ElapsedSeconds.CompareTo(b.ElapsedSeconds);
        }
        else if (_sortColumn == 3)
        {
            c = a.RepaymentsDone.CompareTo(b.RepaymentsDone);
        }
        else if (_sortColumn == 4)
        {
            c = string.CompareOrdinal(b.Mission ?? "", a.Mission ?? "");
        }
        else
        {
            c = a.Sequence.CompareTo(b.Sequence);
        }
        if (c == 0)
        {
            return b.Sequence.CompareTo(a.Sequence);
        }
        // The direction is applied after the tie-break has returned, so equal values keep
        // newest-first order in both directions.
        return _sortAscending ? c : -c;
    }

    /// <summary>
    /// Returns the difficulty's enum value, or −1 when the text is null or not a known name, so
    /// unknown difficulties sort before every known one when ascending.
    /// </summary>
    private static int DifficultyRank(RunSummary run)
    {
        int rank = -1;
        try
        {
            rank = (int)Enum.Parse(typeof(GameState.Difficulty), run.Difficulty);
        }
        catch (Exception)
        {
        }
        return rank;
    }

    private static void AddFilter(int category)
    {
        AddCheck(Message(CategoryKeys[category]), CategoryColors[category], Shown(category));
    }

    /// <summary>
    /// Each column is as wide as its longest item in this archive. Measured
    /// in the font and size that the rows are drawn in.
    /// </summary>
    private static void MeasureColumns()
    {
        // A temporary text in the row font, excluded from layout so it does not push the header
        // cells; it is destroyed once measuring is done.
        TextMeshProUGUI field = NewText(_headRow, "", Font, TextColor);
        field.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        float mode = 0f;
        float difficulty = 0f;
        float result = 0f;
        // Keys carry a column prefix so each distinct string is measured once per column, even if
        // it appears in many runs.
        HashSet<string> measured = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < _runs.Count; i++)
        {
            string runName = RunName(_runs[i]);
            string diff = DifficultyName(_runs[i].Difficulty);
            string res = ResultText(_runs[i]);
            if (!string.IsNullOrEmpty(runName) && measured.Add("m" + runName))
            {
                mode = Mathf.Max(mode, field.GetPreferredValues(runName).x);
            }
            if (!string.IsNullOrEmpty(diff) && measured.Add("d" + diff))
            {
                difficulty = Mathf.Max(difficulty, field.GetPreferredValues(diff).x);
            }
            if (!string.IsNullOrEmpty(res) && measured.Add("r" + res))
            {
                result = Mathf.Max(result, field.GetPreferredValues(res).x);
            }
        }
        // Header labels are measured at SmallFont, their drawn size, with the sort mark added, so
        // these two columns are never narrower than their headings.
        field.fontSize = SmallFont;
        mode = Mathf.Max(mode, field.GetPreferredValues(Message("GameMode") + " ▼").x);
        difficulty = Mathf.Max(difficulty, field.GetPreferredValues(Message("Difficulty") + " ▼").x);
        UnityEngine.Object.Destroy(field.gameObject);
        // A little air on each side so the names do not sit on the mark.
        mode = Mathf.Ceil(mode) + ColumnGap;
        difficulty = Mathf.Ceil(difficulty) + ColumnGap;
        result = Mathf.Ceil(result) + ColumnGap;
        // The other columns keep a fixed share of the row; what is left is
        // split between these three columns.
        Canvas.ForceUpdateCanvases();
        // Before the first layout pass the row can still report no width, so anything under 400
        // falls back to the 1100 units set in Build.
        float rowWidth = _headRow != null ? _headRow.rect.width : 0f;
        if (rowWidth < 400f)
        {
            rowWidth = 1100f;
        }
        float fixedWidth = 542f;
        // The three measured columns get at least 300 units. Example: 1100 − 542 = 558 available;
        // wanting 600 scales each column by 0.93, while wanting 400 gives the spare 158 to the
        // mode column.
        float available = Mathf.Max(300f, rowWidth - fixedWidth);
        float wanted = mode + difficulty + result;
        if (wanted > available)
        {
            float ratio = available / wanted;
            mode *= ratio;
            difficulty *= ratio;
            result *= ratio;
        }
        else
        {
            mode += available - wanted;
        }
        // Flooring keeps the sum of the three widths from exceeding what is available.
        _modeWidth = Mathf.Floor(mode);
        _difficultyWidth = Mathf.Floor(difficulty);
        _resultWidth = Mathf.Floor(result);
    }

    /// <summary>
    /// A run with no recorded target is understood through a run of the same
    /// difficulty and mission, or through the game's own table when nothing of
    /// it was kept either.
    /// </summary>
    private static void FillMissingTargets(List<RunSummary> runs)
    {
        // Runs are changed in place, and a run that already has a positive target is left alone. A
        // run without one takes the smallest positive target among runs with the same difficulty
        // and mission text. Only a run without a mission falls back to the game's table. If
        // neither source gives a value, the target stays 0.
        for (int i = 0; i < runs.Count; i++)
        {
            RunSummary run = runs[i];
            if (run.RepaymentsTarget > 0)
            {
                continue;
            }
            int found = 0;
            for (int j = 0; j < runs.Count; j++)
            {
                RunSummary other = runs[j];
                if (other.RepaymentsTarget <= 0 || other.Difficulty != run.Difficulty || other.Mission != run.Mission)
                {
                    continue;
                }
                if (found == 0 || other.RepaymentsTarget < found)
                {
                    found = other.RepaymentsTarget;
                }
            }
            if (found == 0 && string.IsNullOrEmpty(run.Mission) && !string.IsNullOrEmpty(run.Difficulty))
            {
                try
                {
                    // Enum.Parse throws on a difficulty name the game does not know; the catch
                    // then leaves the target at 0.
                    found = GameState.WinCondition.CalcTargetProgress(
                        (GameState.Difficulty)Enum.Parse(typeof(GameState.Difficulty), run.Difficulty));
                }
                catch (Exception)
                {
                    found = 0;
                }
            }
            run.RepaymentsTarget = found;
        }
    }

    /// <summary>
    /// Completed repayments against the run's target.
    /// </summary>
    private static string Repayments(RunSummary run)
    {
        // Gives, for example, "3/10", or "3/-" when no target could be found.
        return run.RepaymentsDone + "/" + (run.RepaymentsTarget > 0 ? run.RepaymentsTarget.ToString() : "-");
    }

}
