/*
 * Builds the replay controls and the contract list for a map that steps through a recorded run,
 * one snapshot at a time. The snapshots are held in _mapShots, and _mapStep is the index of the
 * one on show. Every control changes shared static state (_mapStep, _mapPlaying, _mapPlayNext,
 * _pactBoxFolded or _seekDragging) and then calls BuildMap, so the pane is rebuilt from that state
 * rather than patched in place. TickPlay advances the step once the deadline set from PlayWait
 * passes, and TickSeek follows the mouse for as long as a drag begun by OnSeekDown lasts. Contract
 * and tax times are compared with shot times using a one-second tolerance.
 */
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace IxreNia
{
    internal static partial class LogView
    {
        /// Every contract taken, at the second it was taken; what already stood at the shot
        /// time is lit.
        static void BuildPactBox(MapShot shot)
        {
            // total is taken before tax slots are appended, so the title's denominator counts only
            // recorded contracts and never tax entries.
            var pacts = Objects(_json, "pactHistory");
            int total = pacts.Count;
            // each activated tax slot is listed among the contracts, at the moment it started
            foreach (JObject slot in Objects(_json, "taxSlots"))
                if (RunData.Has(slot, "activatedAtElapsedGameplaySeconds"))
                {
                    // The built entry has a taxEffect and no pactId; the presence of taxEffect is
                    // what later marks a row as a tax rather than a contract.
                    JObject tax = new JObject();
                    tax["taxEffect"] = TaxEffect(slot);
                    tax["taxSlot"] = RunData.Long(slot, "slotIndex");
                    tax["acquiredAtElapsedGameplaySeconds"] = RunData.Num(slot, "activatedAtElapsedGameplaySeconds");
                    pacts.Add(tax);
                }
            // With no contracts and no activated tax slot, the box is not drawn at all.
            if (pacts.Count == 0) return;
            // Sorting by acquisition time makes the entries taken by any moment a prefix of the
            // list, which the taken count below relies on.
            pacts.Sort(delegate(JObject x, JObject y)
            {
                return RunData.Num(x, "acquiredAtElapsedGameplaySeconds").CompareTo(RunData.Num(y, "acquiredAtElapsedGameplaySeconds"));
            });
            // Walks back from the current step over the shots that share its repayment count, so
            // prevTime ends at the start of the current stretch. For example, with Repaid 0,1,1,1
            // and step 3, it visits shots 3, 2 and 1, stops at shot 0, and prevTime is shot 1's
            // time.
            float prevTime = 0f;
            for (int i = _mapStep; i >= 0 && _mapShots[i].Repaid == shot.Repaid; i--)
                prevTime = _mapShots[i].Time;
            // While nothing has been repaid, the stretch runs from the start of the run, so
            // everything taken so far counts as fresh.
            if (shot.Repaid == 0)
                prevTime = 0f;
            int taken = 0;
            // Counts the sorted prefix that stands by the shot time plus one second. For a shot at
            // 120 s with entries at 50, 121 and 125, taken becomes 2, because 121 ≤ 121.
            while (taken < pacts.Count && RunData.Num(pacts[taken], "acquiredAtElapsedGameplaySeconds") <= shot.Time + 1f)
                taken++;
            // The title counts only contracts taken; tax entries are left out of this count.
            int pactsTaken = 0;
            for (int i = 0; i < taken; i++)
                if (!RunData.Has(pacts[i], "taxEffect"))
                    pactsTaken++;

            // The view shows at most PactBoxRows rows of 38 px each; any further entries scroll.
            float viewHeight = Mathf.Min(pacts.Count, PactBoxRows) * 38f;
            // The box is anchored and pivoted at the pane's top-right corner, 12 px in and 48 px
            // down. Its height comes from the ContentSizeFitter, and its width is narrower when
            // folded.
            RectTransform box = Rect("Pacts", _mapPane);
            box.anchorMin = Vector2.one;
            box.anchorMax = Vector2.one;
            box.pivot = Vector2.one;
            box.anchoredPosition = new Vector2(-12f, -48f);
            box.sizeDelta = new Vector2(_pactBoxFolded ? 250f : 400f, 0f);
            box.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
            VerticalLayoutGroup boxLayout = box.gameObject.AddComponent<VerticalLayoutGroup>();
            boxLayout.padding = new RectOffset(12, 8, 6, 6);
            boxLayout.childControlWidth = true;
            boxLayout.childControlHeight = true;
            boxLayout.childForceExpandHeight = false;
            boxLayout.spacing = 2f;
            box.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            RectTransform titleRow = Row(box, IconSize);
            Cell(titleRow, Message("PactHistory") + "  " + pactsTaken + "/" + total, InfoFont, DimColor, -1f, false);
            // A 28 px toggle sits in the title row. It draws a hollow square while folded and a
            // flat bar while open.
            RectTransform foldRow = Rect("Fold", titleRow);
            LayoutElement foldLayout = foldRow.gameObject.AddComponent<LayoutElement>();
            foldLayout.minWidth = 28f;
            foldLayout.preferredWidth = 28f;
            foldLayout.minHeight = 28f;
            foldLayout.preferredHeight = 28f;
            MapMesh foldMesh = foldRow.gameObject.AddComponent<MapMesh>();
            foldMesh.Quad(0f, 0f, 28f, 28f, new Color32(255, 255, 255, 24));
            if (_pactBoxFolded)
                foldMesh.Frame(7f, 7f, 14f, 14f, 2f, TextColor);
            else
                foldMesh.Quad(7f, 18f, 14f, 3f, TextColor);
            Button foldButton = foldRow.gameObject.AddComponent<Button>();
            foldButton.transition = Selectable.Transition.None;
            foldButton.targetGraphic = foldMesh;
            // Toggling only flips the flag; the whole map is rebuilt so the box comes back in its
            // new shape.
            foldButton.onClick.AddListener(delegate { _pactBoxFolded = !_pactBoxFolded; BuildMap(); });
            // When folded, only the title row with its count is shown.
            if (_pactBoxFolded) return;
            RectTransform view = Rect("View", box);
            LayoutElement viewLayout = view.gameObject.AddComponent<LayoutElement>();
            viewLayout.minHeight = viewHeight;
            viewLayout.preferredHeight = viewHeight;
            // The fully transparent Image gives the viewport a raycast surface so the ScrollRect
            // receives wheel and drag events; RectMask2D clips rows outside it.
            view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            view.gameObject.AddComponent<RectMask2D>();
            RectTransform list = Rect("List", view);
            list.anchorMin = new Vector2(0f, 1f);
            list.anchorMax = new Vector2(1f, 1f);
            list.pivot = new Vector2(0.5f, 1f);
            list.sizeDelta = Vector2.zero;
            VerticalLayoutGroup listLayout = list.gameObject.AddComponent<VerticalLayoutGroup>();
            listLayout.childControlWidth = true;
            listLayout.childControlHeight = true;
            listLayout.childForceExpandHeight = false;
            listLayout.spacing = 2f;
            list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Scrolling is vertical only, clamped to the content and without inertia, so the list
            // stops exactly where it is dragged.
            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = list;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            scroll.inertia = false;

            for (int i = 0; i < pacts.Count; i++)
            {
                string id = RunData.Str(pacts[i], "pactId");
                float at = (float)RunData.Num(pacts[i], "acquiredAtElapsedGameplaySeconds");
                // isNow marks entries that already stood at the shot time. fresh narrows this to
                // those taken within the current repayment stretch, with a one-second margin.
                // Entries not yet taken are dimmed to alpha 0.45.
                bool isNow = i < taken;
                bool fresh = isNow && at >= prevTime - 1f;
                Color nameColor = fresh ? HeadColor : (isNow ? TextColor : new Color(DimColor.r, DimColor.g, DimColor.b, 0.45f));
                RectTransform row = Row(list, IconSize + 6);
                Image hit = row.gameObject.AddComponent<Image>();
                hit.color = new Color(1f, 1f, 1f, fresh ? 0.08f : 0f);
                // Tax rows always use LoseColor and the tax face, and are dimmed only while still
                // in the future; they never get the fresh highlight colour.
                if (RunData.Has(pacts[i], "taxEffect"))
                {
                    Color loseColor = isNow ? LoseColor : new Color(LoseColor.r, LoseColor.g, LoseColor.b, 0.45f);
                    Icon(row, TaxFaceSprite(), IconSize + 2);
                    Cell(row, TaxName(RunData.Str(pacts[i], "taxEffect")), InfoFont, loseColor, 262f, false);
                }
                else
                {
                    Icon(row, PactSprite(_run, id), IconSize + 2);
                    Cell(row, PactName(id), InfoFont, nameColor, 262f, false);
                }
                // The time column is dim for entries already taken. For future entries it uses
                // nameColor, which is then the faded dim colour.
                Cell(row, Clock(at), 15, isNow ? DimColor : nameColor, 56f, true);
                // A 2 px line across the top of the first untaken row separates past from future.
                // It is skipped when nothing is taken yet, and it cannot appear when everything is
                // taken, because i never reaches taken in that case.
                if (i == taken && taken > 0)
                {
                    RectTransform line = Rect("Now", row);
                    line.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                    line.anchorMin = new Vector2(0f, 1f);
                    line.anchorMax = new Vector2(1f, 1f);
                    line.pivot = new Vector2(0.5f, 1f);
                    line.anchoredPosition = new Vector2(0f, 1f);
                    line.sizeDelta = new Vector2(0f, 2f);
                    Image lineImage = line.gameObject.AddComponent<Image>();
                    lineImage.color = HeadColor;
                    lineImage.raycastTarget = false;
                }
                // onShot is the first shot whose time plus one second reaches the entry, so
                // clicking a row jumps to the shot where that entry first counts as taken.
                int onShot = _mapShots.Count - 1; // after the last shot, the last one stands
                for (int j = 0; j < _mapShots.Count; j++)
                    if (at <= _mapShots[j].Time + 1f)
                    {
                        onShot = j;
                        break;
                    }
                Button pick = row.gameObject.AddComponent<Button>();
                pick.transition = Selectable.Transition.None;
                pick.targetGraphic = hit;
                // Clicking a row stops playback; the map is rebuilt only if the target step
                // differs from the current one.
                pick.onClick.AddListener(delegate
                {
                    _mapPlaying = false;
                    if (onShot == _mapStep)
                        return;
                    _mapStep = onShot;
                    BuildMap();
                });
            }
            // the list opens with a few rows past the current one in view
            float openAt = Mathf.Min(pacts.Count, taken + PactBoxAhead) * 38f;
            float maxScroll = Mathf.Max(0f, pacts.Count * 38f - viewHeight);
            // Rebuilding both layouts now settles the list's size in this same pass, before its
            // position is set.
            LayoutRebuilder.ForceRebuildLayoutImmediate(box);
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            // The offset is clamped so the list never scrolls above its top or past its last row.
            list.anchoredPosition = new Vector2(0f, Mathf.Clamp(openAt - viewHeight, 0f, maxScroll));
        }

        /// The last shot, when no repayment came with it, stands for the run's result.
        static bool IsEndingShot(int i)
        {
            // A step counts as the ending only when it is the last shot and its repayment count
            // did not rise over the shot before it, or over 0 for a lone shot.
            int before = i > 0 ? _mapShots[i - 1].Repaid : 0;
            return i == _mapShots.Count - 1 && _mapShots[i].Repaid == before;
        }

        static float PlayWait()
        {
            // Speed is clamped to 10–1000, and 100 means acceleration 1. At 200, the fixed waits
            // halve to 0.5 × PlayInterval.
            float speed = Mathf.Clamp(EconomyGraphPlugin.PlaybackSpeed.Value, 10, 1000);
            float acceleration = 100f / speed;
            // At the last shot there is no next gap, so the full scaled interval is used.
            if (_mapStep >= _mapShots.Count - 1)
                return PlayInterval * acceleration;
            // the real time between the two shots, at the chosen rate, but at least a short moment
            return Mathf.Clamp((_mapShots[_mapStep + 1].Time - _mapShots[_mapStep].Time) / speed,
                0.2f * acceleration, PlayInterval * acceleration);
        }

        /// Where a time falls on the seek bar, from 0 to 1.
        static float SeekPosition(float time)
        {
            // Positions run from the first shot's time to PlayTotal; last here holds the length of
            // that span.
            float first = _mapShots[0].Time;
            float last = PlayTotal() - first;
            // A span under 0.01 s, as with a single shot at the end time, puts everything at the
            // right end.
            return last > 0.01f ? Mathf.Clamp01((time - first) / last) : 1f;
        }

        static float PlayTotal()
        {
            // PlayTotal is at least one second, so the clock and the seek span never collapse to
            // zero.
            return Mathf.Max(1f, _mapShots[_mapShots.Count - 1].Time);
        }

        static void BuildPlayer()
        {
            MapShot shot = _mapShots[_mapStep];
            float total = PlayTotal();
            // The bar is centred at the bottom of the pane, 12 px up, and its width follows its
            // contents.
            RectTransform row = Row(_mapPane, 52);
            row.anchorMin = new Vector2(0.5f, 0f);
            row.anchorMax = new Vector2(0.5f, 0f);
            row.pivot = new Vector2(0.5f, 0f);
            row.anchoredPosition = new Vector2(0f, 12f);
            row.sizeDelta = new Vector2(0f, 52f);
            row.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            row.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.88f);
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(14, 18, 0, 0);
            layout.spacing = 8f;
            // The controls are laid out left to right: rewind, back, play/pause, forward, the seek
            // rail, the status text and the speed controls.
            RewindButton(row);
            SkipButton(row, -1);
            PlayButton(row);
            SkipButton(row, 1);
            Gap(row, 6f);
            RectTransform seek = Rect("Seek", row);
            LayoutElement seekBox = seek.gameObject.AddComponent<LayoutElement>();
            seekBox.minWidth = SeekWidth;
            seekBox.preferredWidth = SeekWidth;
            seekBox.minHeight = 36f;
            seekBox.preferredHeight = 36f;
            MapMesh rail = seek.gameObject.AddComponent<MapMesh>();
            Color32 headColor = HeadColor;
            // markerX is the width of the rail already played.
            float markerX = SeekWidth * SeekPosition(shot.Time);
            // the whole run stands as one faint rail; what has passed burns in front of it;
            // every repayment sets a thick mark, so the buying spurts stand out on their own
            rail.Quad(0f, 16f, SeekWidth, 4f, new Color32(255, 255, 255, 60));
            rail.Quad(0f, 16f, markerX, 4f, headColor);
            for (int i = 0; i < _mapShots.Count; i++)
            {
                // A repayment mark is drawn only where a shot's repayment count rises over the
                // previous shot's, with 0 before the first shot.
                if (_mapShots[i].Repaid <= (i > 0 ? _mapShots[i - 1].Repaid : 0)) continue;
                float at = SeekWidth * SeekPosition(_mapShots[i].Time);
                // Repayments already reached use the head colour; later ones are faint white.
                rail.Quad(at - 1f, 11f, 2f, 14f, i <= _mapStep ? headColor : new Color32(255, 255, 255, 130));
            }
            // a mark where a tax slot was activated
            foreach (JObject slot in Objects(_json, "taxSlots"))
                if (RunData.Has(slot, "activatedAtElapsedGameplaySeconds"))
                {
                    float at = (float)RunData.Num(slot, "activatedAtElapsedGameplaySeconds");
                    Color32 markColor = LoseColor;
                    // Slot activations more than one second after the current shot are drawn
                    // half-faded.
                    if (at > shot.Time + 1f)
                        markColor.a = 150;
                    rail.Quad(SeekWidth * SeekPosition(at) - 1.5f, 8f, 3f, 20f, markColor);
                }
            // the head stands out, like a bead at the watched spot
            rail.Quad(markerX - 5f, 6f, 10f, 24f, new Color32(255, 255, 255, 255));
            seek.gameObject.AddComponent<SeekBar>();
            // TickSeek keeps this rectangle to map the mouse position back onto the rail.
            _seekTrack = seek;
            Gap(row, 6f);
            // The status cell shows the run's result on the ending shot; on every other shot it
            // shows the repayments so far.
            bool isResult = IsEndingShot(_mapStep);
            // the ending shot shows the run's result, the others the repayments so far
            Cell(row, isResult ? ResultText(_run) : Message("Repayment") + " " + shot.Repaid,
                SmallFont, isResult ? ResultColor(_run) : TextColor, 170f, false);
            // The clock shows the current shot's time against the run's total.
            Cell(row, Clock(shot.Time) + " / " + Clock(total), SmallFont, DimColor, 150f, true);
            Gap(row, 10f);
            SpeedButton(row);
        }

        /// Starts dragging on the seek bar and stops playback.
        internal static void OnSeekDown()
        {
            // Stopping playback here keeps TickPlay from moving the step while the user drags.
            _mapPlaying = false;
            _seekDragging = true;
        }

        /// Moves to the shot nearest the mouse while the button stays down.
        internal static bool TickSeek()
        {
            if (!_seekDragging)
                return false;
            Mouse mouse = Mouse.current;
            // The drag ends once the left button is up, the mouse is gone, the track is missing or
            // there are no shots.
            if (mouse == null || !mouse.leftButton.isPressed || _seekTrack == null || _mapShots.Count == 0)
            {
                _seekDragging = false;
                return false;
            }
            Vector2 localPoint;
            Rect rect = _seekTrack.rect;
            // For a collapsed rail or a failed point conversion, the drag stays alive without
            // moving. The null camera suits a screen-space overlay canvas.
            if (rect.width < 1f || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_seekTrack, mouse.position.ReadValue(), null, out localPoint))
                return true;
            // Maps the pointer's fraction across the rail to a time. On a 400 px rail with the
            // pointer 100 px from the left edge, the fraction is 0.25, giving first + 0.25 ×
            // (total − first).
            float time = Mathf.Lerp(_mapShots[0].Time, PlayTotal(), Mathf.Clamp01((localPoint.x - rect.xMin) / rect.width));
            int nearest = 0;
            // Uses a strict comparison, so when two shots are equally near, the earlier one wins.
            for (int i = 1; i < _mapShots.Count; i++)
                if (Mathf.Abs(_mapShots[i].Time - time) < Mathf.Abs(_mapShots[nearest].Time - time))
                    nearest = i;
            // The map is rebuilt only when the nearest shot changes, not on every mouse move.
            if (nearest != _mapStep)
            {
                _mapStep = nearest;
                BuildMap();
            }
            return true;
        }

        static void RewindButton(RectTransform row)
        {
            RectTransform holder = Rect("Rewind", row);
            LayoutElement layout = holder.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 38f;
            layout.preferredWidth = 38f;
            layout.minHeight = 32f;
            layout.preferredHeight = 32f;
            // At the first shot the icon is drawn greyed and no Button is added, so it cannot be
            // clicked.
            bool enabled = _mapStep > 0;
            MapMesh mesh = holder.gameObject.AddComponent<MapMesh>();
            Color32 color = enabled ? TextColor : new Color(1f, 1f, 1f, 0.2f);
            mesh.Quad(0f, 0f, 38f, 32f, new Color32(255, 255, 255, 24));
            mesh.Quad(5f, 9f, 3f, 14f, color);
            mesh.Arrow(4f, 4f, 24f, new Vector2(-1f, 0f), color);
            mesh.Arrow(14f, 4f, 24f, new Vector2(-1f, 0f), color);
            if (!enabled)
                return;
            Button button = holder.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = mesh;
            button.onClick.AddListener(delegate
            {
                _mapPlaying = false;
                _mapStep = 0;
                BuildMap();
            });
        }

        static string SpeedLabel(int speed)
        {
            // Speeds are stored in hundredths: 100 gives ×1, 150 gives ×1.5 and 125 gives ×1.25.
            return "×" + (speed / 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// The playback speed, between a step down and a step up.
        static void SpeedButton(RectTransform row)
        {
            int at = System.Array.IndexOf(PlaySpeeds, EconomyGraphPlugin.PlaybackSpeed.Value);
            // A configured speed not in the list falls back to the 100 entry.
            if (at < 0)
                at = System.Array.IndexOf(PlaySpeeds, 100);
            SpeedStep(row, at, -1);
            // The label is sized to the widest possible label, so the bar does not change width as
            // the speed changes.
            float width = 0f;
            foreach (int speed in PlaySpeeds)
                width = Mathf.Max(width, TextWidth(SpeedLabel(speed), SmallFont, FontStyles.Normal));
            TextMeshProUGUI label = Cell(row, SpeedLabel(PlaySpeeds[at]), SmallFont, TextColor,
                Mathf.Ceil(width) + 4f, false);
            label.alignment = TextAlignmentOptions.Center;
            SpeedStep(row, at, 1);
        }

        static void SpeedStep(RectTransform row, int at, int by)
        {
            RectTransform holder = Rect("SpeedStep", row);
            LayoutElement layout = holder.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 24f;
            layout.preferredWidth = 24f;
            layout.minHeight = 32f;
            layout.preferredHeight = 32f;
            int next = at + by;
            // A step is disabled at either end of PlaySpeeds and gets no Button.
            bool enabled = next >= 0 && next < PlaySpeeds.Length;
            MapMesh mesh = holder.gameObject.AddComponent<MapMesh>();
            Color32 color = enabled ? TextColor : new Color(1f, 1f, 1f, 0.2f);
            mesh.Quad(0f, 0f, 24f, 32f, new Color32(255, 255, 255, 24));
            mesh.Quad(6f, 15f, 12f, 2f, color); // −
            // The vertical bar turns the minus sign into a plus for the step-up control.
            if (by > 0)
                mesh.Quad(11f, 10f, 2f, 12f, color); // +
            if (!enabled)
                return;
            Button button = holder.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = mesh;
            // The target speed is fixed when the bar is built; each click rebuilds the bar, so the
            // next button gets a fresh target.
            int speed = PlaySpeeds[next];
            button.onClick.AddListener(delegate
            {
                EconomyGraphPlugin.PlaybackSpeed.Value = speed;
                // While playing, the next advance is rescheduled so the new speed applies at once
                // instead of after the old wait.
                if (_mapPlaying)
                    _mapPlayNext = UnityEngine.Time.unscaledTime + PlayWait();
                BuildMap();
            });
        }

        static void SkipButton(RectTransform row, int by)
        {
            RectTransform holder = Rect("Skip", row);
            LayoutElement layout = holder.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 32f;
            layout.preferredWidth = 32f;
            layout.minHeight = 32f;
            layout.preferredHeight = 32f;
            int at = _mapStep + by;
            // Back is disabled at the first shot and forward at the last.
            bool enabled = at >= 0 && at < _mapShots.Count;
            MapMesh mesh = holder.gameObject.AddComponent<MapMesh>();
            Color32 color = enabled ? TextColor : new Color(1f, 1f, 1f, 0.2f);
            mesh.Quad(0f, 0f, 32f, 32f, new Color32(255, 255, 255, 24));
            // The arrow points the way the button steps, and a bar on the far side marks it as a
            // skip.
            mesh.Arrow(by > 0 ? -1f : 3f, 1f, 30f, new Vector2(by, 0f), color);
            mesh.Quad(by > 0 ? 23f : 6f, 9f, 3f, 14f, color);
            if (!enabled)
                return;
            Button button = holder.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = mesh;
            // StepMap stops playback and clamps the target to the range of shots.
            button.onClick.AddListener(delegate { StepMap(by); });
        }

        /// The run plays itself: another shot after a beat, until the last one.
        internal static bool TickPlay()
        {
            // Playback advances only while the map pane exists and is active in the hierarchy.
            if (!_mapPlaying || _mapPane == null || !_mapPane.gameObject.activeInHierarchy)
                return false;
            if (UnityEngine.Time.unscaledTime < _mapPlayNext)
                return false;
            // Reaching the last shot ends playback, but that last step is still shown and
            // scheduled.
            if (_mapStep < _mapShots.Count - 1)
                _mapStep++;
            if (_mapStep >= _mapShots.Count - 1)
                _mapPlaying = false;
            // Waits are measured in unscaled time, so they do not depend on the game's time scale.
            _mapPlayNext = UnityEngine.Time.unscaledTime + PlayWait();
            BuildMap();
            return true;
        }

        static void PlayButton(RectTransform row)
        {
            RectTransform holder = Rect("Play", row);
            LayoutElement layout = holder.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 48f;
            layout.preferredWidth = 48f;
            layout.minHeight = 38f;
            layout.preferredHeight = 38f;
            MapMesh mesh = holder.gameObject.AddComponent<MapMesh>();
            Color32 color = HeadColor;
            // Play needs at least two shots; with fewer, it is drawn faded and cannot be clicked.
            bool enabled = _mapShots.Count >= 2;
            if (!enabled)
                color.a = 70;
            Color32 arrow = new Color32(20, 16, 12, 255);
            mesh.Quad(0f, 0f, 48f, 38f, color);
            // While playing, the button shows two pause bars; otherwise it shows a play triangle.
            if (_mapPlaying)
            {
                mesh.Quad(16f, 10f, 6f, 18f, arrow);
                mesh.Quad(26f, 10f, 6f, 18f, arrow);
            }
            else
                mesh.Arrow(7f, 2f, 34f, new Vector2(1f, 0f), arrow);
            if (!enabled)
                return;
            Button button = holder.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = mesh;
            button.onClick.AddListener(delegate
            {
                _mapPlaying = !_mapPlaying;
                if (_mapPlaying)
                {
                    // Pressing play at the last shot restarts from the first.
                    if (_mapStep >= _mapShots.Count - 1)
                        _mapStep = 0;
                    // The first advance comes one wait after pressing play, not immediately.
                    _mapPlayNext = UnityEngine.Time.unscaledTime + PlayWait();
                }
                BuildMap();
            });
        }

        static void StepMap(int by)
        {
            _mapPlaying = false;
            // The step is clamped to the range of shots, and nothing is rebuilt when it does not
            // move.
            int next = Mathf.Clamp(_mapStep + by, 0, _mapShots.Count - 1);
            if (next == _mapStep)
                return;
            _mapStep = next;
            BuildMap();
        }
    }
}
