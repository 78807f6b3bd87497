/*
 * A WPF control that runs a timed shooting-gallery round. It builds a layered canvas scene from a
 * loaded theme: a background plate, then cover layers ordered by depth, each with its own target
 * slot and lid shadow. On each rendering frame it spawns TargetActor boards into those slots and
 * advances them, and it turns clicks into hits by testing targets front to back against the cover
 * alpha masks. Ammo, timing and scoring live in a GameSession, which this control configures from
 * the level catalog and difficulty, ticks each frame and reads back for the HUD. Most UI is
 * created once in EnsureBuilt, and many members return early until that has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using EvnoZa.Range.Audio;
using EvnoZa.Range.Game;
using EvnoZa.Range.Themes;

namespace EvnoZa.Range
{
    /// Warehouse Range inside the arcade window.
    /// Level/theme/weapon comes from the level catalog.
    public class WarehouseRangePanel : UserControl
    {
        /// <summary>
        /// UI construction waits for Loaded so the field has a real size. OnRender is attached on
        /// every Loaded and detached on every Unloaded, so the game loop stops and sound is
        /// suspended whenever the control leaves the visual tree. The level starts at 1 until
        /// BindSettings or SetLevel changes it.
        /// </summary>
        public WarehouseRangePanel()
        {
            Focusable = true;
            FocusVisualStyle = null;
            _settings.Level = 1;
            Background = Brushes.Black;
            Loaded += (_, _) =>
            {
                EnsureBuilt();
                CompositionTarget.Rendering += OnRender;
            };
            Unloaded += (_, _) =>
            {
                CompositionTarget.Rendering -= OnRender;
                _sfx.Suspend();
            };
            // PreviewKeyDown is handled on the control itself, so R, F3, F5, F6, Space and P reach
            // OnKey even while a child canvas holds focus.
            PreviewKeyDown += OnKey;
        }

        // ---------------------------------------------------------------- build
        private void EnsureBuilt()
        {
            // One-shot guard. Both the Loaded handler and Start call this method, and running it
            // twice would duplicate the visual children and subscribe PlayReload to ReloadStarted
            // a second time.
            if (_built) return;
            _built = true;

            // The field canvas takes the shooting clicks and carries the recoil MatrixTransform
            // that UpdateRecoil changes each frame. ClipToBounds keeps the shaken and scaled scene
            // inside the control.
            _field = new Canvas { Background = Brushes.Black, Cursor = Cursors.Cross, Focusable = true, ClipToBounds = true };
            _field.RenderTransform = _fieldXf;
            _field.MouseLeftButtonDown += OnShoot;
            _session.ReloadStarted += PlayReload;
            // Sizes under 8 px are ignored here, matching the same guard in Relayout and OnRender,
            // so scene mapping is never computed for a near-empty area.
            _field.SizeChanged += (_, e) =>
            {
                if (e.NewSize.Width >= 8 && e.NewSize.Height >= 8) Relayout();
            };

            // Children of the root grid stack in the order they are added: field, popups below the
            // HUD, HUD, popups above the HUD, round summary, and finally the start/pause overlay
            // on top. ShowPopupText chooses between the two popup canvases depending on whether a
            // popup overlaps the HUD.
            var root = new Grid { ClipToBounds = true };
            root.Children.Add(_field);
            _popLayer = new Canvas { IsHitTestVisible = false, ClipToBounds = true }; // popups under the HUD
            root.Children.Add(_popLayer);
            _hud = BuildHudOverlay();
            root.Children.Add(_hud);
            _popTop = new Canvas { IsHitTestVisible = false, ClipToBounds = true }; // popups over the HUD
            root.Children.Add(_popTop);
            _summary = BuildSummary();
            root.Children.Add(_summary);

            _overlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(170, 12, 13, 14)),
                Visibility = Visibility.Collapsed,
                Cursor = Cursors.Hand,
            };
            _overlayText = new TextBlock
            {
                Foreground = BText, FontFamily = Ui, FontSize = 18, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                LineHeight = 28,
            };
            _overlay.Child = BuildStartCard();
            // A click on the overlay resumes a paused round, or otherwise starts a new one.
            // Handled stops the click from bubbling further up the tree.
            _overlay.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                if (_session.Paused) SetPaused(false);
                else Start();
            };
            root.Children.Add(_overlay);

            Content = root;
            // ApplyWeapon runs before the theme load, so recoil, flash size and pip count already
            // match the current level's weapon. The level's theme id is then written into settings
            // for the loader.
            ApplyWeapon();
            _settings.ThemeId = LevelCatalog.Level(CurrentLevel).ThemeId;

            // A failed load leaves _theme null, which makes BuildLayers, Relayout, TrySpawn and
            // DrawDebug return early. The error text replaces the start card. On success Pack.Id
            // overwrites the requested id, so settings hold the id that actually loaded.
            try
            {
                _theme = ThemeLoader.Load(_settings.ThemeId);
                _settings.ThemeId = _theme.Pack.Id;
                _lit = new LitBoardCache(_theme.Pack);
                _sfx.LoadFolder(_theme.SfxDir);
                _sfx.Mute = _settings.Mute;
                BuildLayers();
            }
            catch (Exception ex)
            {
                ShowMessageCard($"Theme load failed: {ex.Message}");
            }

            RefreshHud();
            // The error card of a failed theme stays up.
            if (_theme is not null) ShowStartCard();
        }

        /// <summary>
        /// Rebuilds the scene for the current theme. Children of _scene draw in insertion order:
        /// plate, then for each cover (farthest first) its slot, its cover image and its shadow,
        /// and the debug canvas last. A target placed in a slot is therefore drawn behind its own
        /// cover art but in front of every farther cover. The flash and impact marks live on _fx,
        /// which sits on the field above the whole scene.
        /// </summary>
        private void BuildLayers()
        {
            if (_theme is null) return;
            _field.Children.Clear();
            _slots.Clear(); _coverImgs.Clear(); _coverMask.Clear(); _lidShadows.Clear();

            // _boardAspect becomes the widest width/height ratio among all variant bitmaps and
            // only grows here; ApplyTheme resets it to 0.5. For example, boards of 300×600 and
            // 400×600 give 0.667. Bitmaps are cached by variant id so TrySpawn can reuse them.
            foreach (var v in _theme.Hostiles.Concat(_theme.Friendlies))
            {
                if (!_variantBmps.TryGetValue(v.Id, out var bb))
                    _variantBmps[v.Id] = bb = ThemeLoader.LoadBitmap(v.AbsolutePath);
                if (bb.PixelHeight > 0) _boardAspect = Math.Max(_boardAspect, (double)bb.PixelWidth / bb.PixelHeight);
            }
            // For each hostile head zone with MaxV > 0, this takes MaxV minus the top of the head
            // ellipse (Cy − Ry, floored at 0). For example, Cy 0.1, Ry 0.05 and MaxV 0.2 give
            // 0.15. The smallest such value becomes _headFrac, and 0.12 is used when no hostile
            // has a head zone. The value is handed to SceneView.Compute and to the IsUsable
            // checks.
            var heads = _theme.Hostiles.Select(v => v.Hitzones?.Head)
                .Where(z => z != null && z.MaxV > 0).Select(z => z!.MaxV - Math.Max(0, z.Cy - z.Ry)).ToList();
            _headFrac = heads.Count > 0 ? heads.Min() : 0.12;

            _scene = new Canvas { IsHitTestVisible = false };
            _field.Children.Add(_scene);

            _plate = new Image { Source = _theme.Background, Stretch = Stretch.Fill, IsHitTestVisible = false };
            RenderOptions.SetBitmapScalingMode(_plate, BitmapScalingMode.HighQuality);
            _scene.Children.Add(_plate);

            // Each cover's depth comes from the socket that names it, and covers with no socket
            // get depth 0. ToDictionary requires each socket's CoverLayerId to be distinct.
            // Sorting by descending depth adds the farthest cover first, so nearer covers are
            // drawn on top of it.
            var depth = _theme.Pack.Sockets.ToDictionary(s => s.CoverLayerId, s => s.WorldDepth);
            foreach (var cover in _theme.Pack.Covers.OrderByDescending(c => depth.TryGetValue(c.Id, out var d) ? d : 0))
            {
                // A slot canvas is created for every cover, even one without a bitmap. TrySpawn
                // looks slots up by the socket's CoverLayerId and places target roots in them.
                var slot = new Canvas { IsHitTestVisible = false };
                _slots[cover.Id] = slot;
                _scene.Children.Add(slot);
                if (_theme.Covers.TryGetValue(cover.Id, out var bmp))
                {
                    var img = new Image { Source = bmp, Stretch = Stretch.Fill, IsHitTestVisible = false };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    _coverImgs[cover.Id] = img;
                    // CoverBlocks needs the alpha bytes, the bitmap size and the world depth to
                    // test a shot point against this cover's pixels.
                    _coverMask[cover.Id] = (AlphaOf(bmp), bmp.PixelWidth, bmp.PixelHeight, depth.TryGetValue(cover.Id, out var d) ? d : 0);
                    _scene.Children.Add(img);

                    // Soft drop shadow, masked to the cover art
                    var sh = new Rectangle { IsHitTestVisible = false, Opacity = 0,
                        Fill = new RadialGradientBrush(Color.FromArgb(150, 0, 0, 0), Color.FromArgb(0, 0, 0, 0)) };
                    sh.OpacityMask = new ImageBrush(bmp) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
                    _lidShadows[cover.Id] = sh;
                    _scene.Children.Add(sh);
                }
            }

            // The debug canvas starts visible only if F3 was pressed before the build. The flash
            // diameter is 22 px times the weapon's FlashScale.
            _debug = new Canvas { IsHitTestVisible = false, Visibility = _debugOn ? Visibility.Visible : Visibility.Collapsed };
            _fx = new Canvas { IsHitTestVisible = false };
            _flash = new Ellipse
            {
                Width = 22 * CurrentWeapon.FlashScale, Height = 22 * CurrentWeapon.FlashScale, Opacity = 0,
                Fill = new RadialGradientBrush(Color.FromArgb(230, 255, 236, 190), Color.FromArgb(0, 255, 170, 60)),
                IsHitTestVisible = false,
            };
            _scene.Children.Add(_debug);
            _field.Children.Add(_fx);
            _fx.Children.Add(_flash);

            Relayout();
        }

        /// <summary>
        /// Recomputes how the theme's native resolution maps onto the current field, after resizes
        /// and theme loads. Every scene-space element is then sized to SceneW×SceneH: the plate,
        /// the covers and all live targets. The scene canvas is offset inside the field, and
        /// shadows, debug lines and the HUD follow.
        /// </summary>
        private void Relayout()
        {
            if (_theme is null || _field is null) return;
            double w = _field.ActualWidth, h = _field.ActualHeight;
            if (w < 8 || h < 8) return;
            // HUD metrics come first because the top band they reserve is an input to
            // SceneView.Compute.
            var m = HudMetrics.For(w, h);
            _view = SceneView.Compute(w, h, _theme.Pack.Resolution.Width, _theme.Pack.Resolution.Height,
                _theme.Pack.Sockets, _boardAspect, _headFrac, m.TopBand);
            // The sets of sockets that can show a rising target or a sliding target are rebuilt on
            // each relayout. TrySpawn picks only from these sets, and DrawDebug colours sockets by
            // them. Targets already on screen are only resized, never removed, here.
            _usable.Clear();
            foreach (var s in _theme.Pack.Sockets)
                if (_view.IsUsable(s, _boardAspect, _headFrac)) _usable.Add(s.Id);
            _slideUsable.Clear();
            foreach (var s in _theme.Pack.Sockets)
                if (_view.IsSlideUsable(s, _boardAspect, _headFrac)) _slideUsable.Add(s.Id);

            double sw = _view.SceneW, sh = _view.SceneH;
            _scene.Width = sw; _scene.Height = sh;
            Canvas.SetLeft(_scene, _view.OffsetX); Canvas.SetTop(_scene, _view.OffsetY);
            foreach (var f in _coverImgs.Values.Append(_plate)) { f.Width = sw; f.Height = sh; }
            foreach (var t in _targets) t.Relayout(sw, sh);

            UpdateLidShadows();
            if (_debugOn) DrawDebug(sw, sh);
            LayoutHud(w, h);
        }

        /// <summary>
        /// Hides every shadow, then for each live target places a band on its cover's shadow. The
        /// band is 90% of the board width, centred, with a height of 16% of Ppm (at least 4 px),
        /// and starts a quarter of its height above LidY. For example, width 100 and Ppm 50 give a
        /// 90×8 band, 5 px in from the left and 2 px above the lid. Opacity is 0.55 times Show
        /// clamped to 0..1. When several targets share a cover, the last one in the list sets that
        /// cover's shadow.
        /// </summary>
        private void UpdateLidShadows()
        {
            double sw = _view.SceneW, sh = _view.SceneH;
            if (_theme is null || sw < 8) return;
            double W = _theme.Pack.Resolution.Width, H = _theme.Pack.Resolution.Height;
            foreach (var sh2 in _lidShadows.Values) sh2.Opacity = 0;
            foreach (var t in _targets)
            {
                if (!_lidShadows.TryGetValue(t.Socket.CoverLayerId, out var shadow)) continue;
                var mr = t.Model;
                double bw = mr.Width * 0.9, bh = Math.Max(4, mr.Ppm * 0.16);
                double bx = mr.Left + t.Pose.Dx + (mr.Width - bw) / 2;
                double by = mr.LidY - bh * 0.25;
                // For a sliding target the band is clipped at the slide edge, with EdgeX given as
                // a fraction of scene width. Dir > 0 trims the part left of the edge, and Dir < 0
                // trims the part right of it. A band narrower than 2 px leaves that shadow hidden.
                if (t.Slide != null)
                {
                    double edge = t.Slide.Def.EdgeX * sw;
                    if (t.Slide.Def.Dir > 0 && bx < edge) { bw -= edge - bx; bx = edge; }
                    if (t.Slide.Def.Dir < 0 && bx + bw > edge) { bw = edge - bx; }
                    if (bw < 2) continue;
                }
                shadow.Width = bw; shadow.Height = bh;
                Canvas.SetLeft(shadow, bx); Canvas.SetTop(shadow, by);
                ((ImageBrush)shadow.OpacityMask).Viewbox = new Rect(bx / sw * W, by / sh * H, bw / sw * W, bh / sh * H);
                // Show is clamped so the shadow strength stays between 0 and 0.55.
                shadow.Opacity = 0.55 * Math.Clamp(t.Show, 0, 1);
            }
        }

        /// <summary>
        /// Draws each socket's lid line and id, lime when the socket is usable and orange-red when
        /// not. For a socket with a slide it adds a vertical edge line from OccTopY down to the lid
        /// and short dashed ticks at HiddenX and PeekMaxX, cyan when slide-usable and gray
        /// otherwise. Socket values are fractions multiplied by the scene size passed in.
        /// </summary>
        private void DrawDebug(double w, double h)
        {
            _debug.Children.Clear();
            if (_theme is null) return;
            foreach (var s in _theme.Pack.Sockets)
            {
                var c = _usable.Contains(s.Id) ? Brushes.Lime : Brushes.OrangeRed;
                _debug.Children.Add(new Line { X1 = s.Lid.LeftX * w, X2 = s.Lid.RightX * w, Y1 = s.Lid.Y * h, Y2 = s.Lid.Y * h, Stroke = c, StrokeThickness = 1 });
                var lbl = new TextBlock { Text = s.Id, Foreground = c, FontSize = 10 };
                Canvas.SetLeft(lbl, s.Lid.LeftX * w); Canvas.SetTop(lbl, s.Lid.Y * h + 2);
                _debug.Children.Add(lbl);
                if (s.Slide is { } sl)
                {
                    var sc = _slideUsable.Contains(s.Id) ? Brushes.Cyan : Brushes.Gray;
                    _debug.Children.Add(new Line { X1 = sl.EdgeX * w, X2 = sl.EdgeX * w, Y1 = sl.OccTopY * h, Y2 = s.Lid.Y * h, Stroke = sc, StrokeThickness = 1 });
                    foreach (var x in new[] { sl.HiddenX, sl.PeekMaxX })
                        _debug.Children.Add(new Line { X1 = x * w, X2 = x * w, Y1 = s.Lid.Y * h - 6, Y2 = s.Lid.Y * h + 6, Stroke = sc, StrokeThickness = 1, StrokeDashArray = [2, 2] });
                }
            }
        }

        /// <summary>
        /// Bound to F3. Before the build only the flag changes, and BuildLayers reads it when it
        /// creates the debug canvas.
        /// </summary>
        public void ToggleDebugSockets()
        {
            _debugOn = !_debugOn;
            if (_debug == null) return;
            _debug.Visibility = _debugOn ? Visibility.Visible : Visibility.Collapsed;
            if (_debugOn) DrawDebug(_view.SceneW, _view.SceneH);
            else _debug.Children.Clear();
        }

        // ---------------------------------------------------------------- loop
        private void OnRender(object? sender, EventArgs e)
        {
            // Rendering can fire more than once with the same RenderingTime, and repeats are
            // skipped. dt is 0 on the first frame and capped at 0.05 s, so a 0.3 s stall advances
            // the game by only 0.05 s. _last is updated before the size and collapse guard, so
            // time spent hidden does not pile up into one large step.
            var rt = ((RenderingEventArgs)e).RenderingTime;
            if (rt == _last) return;
            double dt = _last == TimeSpan.Zero ? 0 : Math.Min(0.05, (rt - _last).TotalSeconds);
            _last = rt;
            if (!_built || IsCollapsed || _field.ActualWidth < 8) return;

            // Recoil, the muzzle flash fade and impact marks keep animating while paused and
            // between rounds. The flash loses 14 opacity per second, so it fades from 1 to 0 in
            // about 0.07 s.
            UpdateRecoil(dt);
            if (_flashT > 0) { _flashT = Math.Max(0, _flashT - dt * 14); _flash.Opacity = _flashT; }
            UpdateImpactMarks(dt);

            if (_session.Running && !_session.Paused)
            {
                _session.Tick(dt);
                // The loop runs backwards so RemoveAt(i) on a dead target does not skip the next
                // one. Dead targets are also detached from their slot canvas. TrySpawn runs after
                // removal, so a freed socket can be reused in the same frame.
                for (int i = _targets.Count - 1; i >= 0; i--)
                {
                    var t = _targets[i];
                    t.Update(dt);
                    if (t.Phase == TargetPhase.Dead) { RemoveTarget(t); _targets.RemoveAt(i); }
                }
                TrySpawn();
                UpdateLidShadows();
            }
            // Burst follow-up rounds are fired outside the running check, because the session's
            // BurstRoundDue decides when they are due. EndRound runs only once per round, guarded
            // by _roundShown.
            FireDueBurstRounds();
            if (_session.RoundOver && !_roundShown) EndRound();
            RefreshHud();
            AnimateHud(dt);
        }

        /// <summary>
        /// Asks the session whether a spawn is wanted, picks a variant, then picks a socket. The
        /// session receives the occupied (socket, slide) pairs, the two usability tests, the board
        /// aspect, the theme resolution, whether the variant is friendly, and the sockets of
        /// hostiles still live (not folding after a hit and not dead). A null socket means nothing
        /// fits now, and the next frame tries again.
        /// </summary>
        private void TrySpawn()
        {
            if (_theme is null || _lit is null || !_session.WantSpawn(_targets.Count)) return;
            var occupied = _targets.Select(t => (t.Socket.Id, t.IsSlide)).ToList();
            var variant = _session.PickVariant(_theme);
            var liveHostiles = _targets.Where(t => !t.IsFriendly && t.Phase is not (TargetPhase.HitFold or TargetPhase.Dead))
                .Select(t => t.Socket.Id).ToList();
            var (socket, wantSlide) = _session.PickSpawn(_theme.Pack.Sockets, occupied,
                s => _usable.Contains(s.Id), s => _slideUsable.Contains(s.Id), _boardAspect,
                _theme.Pack.Resolution.Width, _theme.Pack.Resolution.Height, variant.IsFriendly, liveHostiles);
            if (socket is null) return;

            if (!_variantBmps.TryGetValue(variant.Id, out var bmp))
                _variantBmps[variant.Id] = bmp = ThemeLoader.LoadBitmap(variant.AbsolutePath);

            var cfg = _session.Config;
            SlideSpec? slide = null;
            // A slide spec is built only when the session asked for a slide and the socket defines
            // one. A fake peek uses the fixed FakePeekLinger instead of the configured linger
            // time.
            if (wantSlide && socket.Slide is { } sdef)
            {
                bool fake = _session.RollFake(variant.IsFriendly);
                slide = new SlideSpec(sdef, _session.PickPeek(sdef, fake), cfg.SlideInSeconds,
                              fake ? DifficultyConfig.FakePeekLinger : cfg.SlideLingerSeconds, cfg.SlideOutSeconds, fake);
            }
            // The actor is built at the current scene size, with a lit board image and alpha from
            // the cache. If the socket's cover has no slot, the actor is dropped before it is
            // added or counted, so NotifySpawned runs only for targets that are actually placed.
            var actor = new TargetActor(socket, variant, _lit.Get(variant, bmp, socket), _lit.Alpha(variant, bmp),
                cfg.RiseSeconds, cfg.LingerSeconds, cfg.HideSeconds, _view.SceneW, _view.SceneH, slide);

            if (!_slots.TryGetValue(socket.CoverLayerId, out var slot)) return;
            slot.Children.Add(actor.Root);
            _targets.Add(actor);
            _session.NotifySpawned();
        }

        private void RemoveTarget(TargetActor t)
        {
            if (_slots.TryGetValue(t.Socket.CoverLayerId, out var slot)) slot.Children.Remove(t.Root);
        }

        private void ClearTargets()
        {
            // Each target is detached from its slot before the list is cleared, and the shadows
            // are then recomputed, which hides them all.
            foreach (var t in _targets) RemoveTarget(t);
            _targets.Clear();
            UpdateLidShadows();
        }

        // ---------------------------------------------------------------- scene
        private static byte[] AlphaOf(BitmapSource bmp)
        {
            // Any pixel format is converted to Bgra32 and every fourth byte, the alpha, is kept.
            // The result is row-major w×h, indexed y*w + x, which is how CoverBlocks reads it. The
            // stride is exactly w*4.
            var f = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
            int w = f.PixelWidth, h = f.PixelHeight;
            var quad = new byte[w * h * 4];
            f.CopyPixels(quad, w * 4, 0);
            var a = new byte[w * h];
            for (int i = 0; i < a.Length; i++) a[i] = quad[i * 4 + 3];
            return a;
        }

        /// <summary>
        /// Returns true when any cover at the board's depth or nearer has alpha above 128 under the
        /// shot. Scene coordinates map to mask pixels by their fraction of the scene size. For
        /// example, sx 480 on a 960-wide scene with a 1920-px mask gives px 960. Points outside a
        /// mask are skipped, and a scene of zero size never blocks.
        /// </summary>
        private bool CoverBlocks(double boardDepth, double sx, double sy)
        {
            if (_view.SceneW <= 0 || _view.SceneH <= 0) return false;
            foreach (var (alpha, w, h, depth) in _coverMask.Values)
            {
                if (depth > boardDepth + 1e-6) continue; // farther than the board → never blocks
                int px = (int)(sx / _view.SceneW * w), py = (int)(sy / _view.SceneH * h);
                if (px < 0 || py < 0 || px >= w || py >= h) continue;
                if (alpha[py * w + px] > 128) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- input
        private void OnShoot(object? sender, MouseButtonEventArgs e)
        {
            // Focus is taken first so that R and Space work after clicking. The checks run in
            // order: an inactive, paused or finished round ignores the click; reloading shows a
            // hint; Cycling ignores the click silently; an empty magazine reports a shot with no
            // hit and plays the dry-fire sound.
            _field.Focus();
            if (!_session.Running || _session.Paused || _session.RoundOver) return;
            Point p = e.GetPosition(_field);
            if (_session.Reloading) { Hint("Reloading…", 0.8); return; }
            if (_session.Cycling) return;
            if (_session.Ammo <= 0)
            {
                _session.Fire(false, false);
                _sfx.Play("dryfire", 1.0, 0, permitOverlap: true);
                return;
            }

            // A burst weapon clears the per-burst state, plays one sound covering min(burst count,
            // ammo) rounds, and fires only the first round here. The rest come from
            // FireDueBurstRounds on later frames. The burst popup shows when CompleteBurstIfDone
            // returns a result.
            if (_session.Weapon.IsBurst)
            {
                _burstBoards.Clear(); _burstAnchor = null; _burstFirstImpact = null;
                PlayBurstSound(Math.Min(_session.Weapon.Burst!.Count, _session.Ammo));
                FireRound(p, true);
                ShowBurstResult(_session.CompleteBurstIfDone());
                return;
            }

            PlayFire();
            FireRound(p, false);
        }

        /// <summary>
        /// Fires each burst round the session reports as due, aimed at the mouse position at that
        /// moment. The loop is capped at 8 rounds per frame. After each round the burst may
        /// complete and show its popup.
        /// </summary>
        private void FireDueBurstRounds()
        {
            int safety = 0;
            while (_session.BurstRoundDue && safety++ < 8)
            {
                FireRound(Mouse.GetPosition(_field), true);
                ShowBurstResult(_session.CompleteBurstIfDone());
            }
        }

        /// One projectile: resolve hit (top-most in scene draw order) or miss.
        private void FireRound(Point p, bool burst)
        {
            // The click moves into scene space. A burst round adds the session's next offset
            // scaled by _view.Scale; for example, (3, −2) at scale 0.5 shifts the shot by (1.5,
            // −1). The result is mapped back to screen space for the flash and the impact mark.
            var (cx, cy) = _view.ToScene(p.X, p.Y);
            if (burst)
            {
                var (dx, dy) = _session.NextRoundOffset;
                cx += dx * _view.Scale; cy += dy * _view.Scale;
            }
            var (bx, by) = _view.ToScreen(cx, cy);
            Canvas.SetLeft(_flash, bx - _flash.Width / 2);
            Canvas.SetTop(_flash, by - _flash.Height / 2);
            _flashT = 1;
            _recoilFx.Shot();
            // The first burst round's impact point is kept as a fallback anchor for the burst
            // popup in case no round hits a board.
            if (burst && _session.NextRoundIndex == 0) _burstFirstImpact = new Point(bx, by);

            var hitPoint = new Point(cx, cy);
            TargetActor? hit = null;
            double zu = 0, zv = 0;
            double followUpFold = burst ? _session.Weapon.Burst!.FollowUpFoldMax : -1; // nth round may land on a lid it already exposed
            // Targets are tested nearest first (lowest WorldDepth). The first board whose HitTest
            // passes and that no cover at or in front of it blocks takes the round. Only boards
            // already hit in this burst get followUpFold; every other board gets −1.
            foreach (var t in _targets.OrderBy(t => t.Socket.WorldDepth))
            {
                if (!t.HitTest(hitPoint, out zu, out zv, _burstBoards.Contains(t) ? followUpFold : -1)) continue;
                if (CoverBlocks(t.Socket.WorldDepth, cx, cy)) continue;
                hit = t;
                break;
            }

            // A miss reports a shot with no hit. Burst misses play more quietly and leave a white
            // ring.
            if (hit == null)
            {
                _session.Fire(false, false);
                _sfx.Play("miss", burst ? 0.7 : 1.0, 70, permitOverlap: true);
                if (burst) AddImpactMark(bx, by, false);
                return;
            }

            bool moving = hit.IsMoving; // read before TriggerHit
            // The bullet hole goes at the board-space point returned by HitTest. TriggerHit
            // receives the session's RestOfBurstAfterNext plus 0.12.
            hit.AddBulletHole(zu, zv);
            hit.TriggerHit(_session.RestOfBurstAfterNext + 0.12);
            if (burst) AddImpactMark(bx, by, !hit.IsFriendly);

            // A friendly hit reports a friendly shot and returns before RegisterHostileHit, so it
            // never earns hostile points. Burst rings on friendlies are drawn in the miss colour.
            if (hit.IsFriendly)
            {
                _session.Fire(false, true);
                _sfx.Play("hit_friendly", 1.0, 25, permitOverlap: true);
                Hint("CIV hit  −150  · streak reset");
                return;
            }

            // The zone name at the hit point decides whether it is a headshot. RegisterHostileHit
            // returns this hit's points from the depth tier, head and moving flags. A headshot
            // plays a second hit sound 80 ms later at gain 0.7.
            bool head = hit.ZoneAt(zu, zv) == "head";
            _session.Fire(true, false);
            int pts = _session.RegisterHostileHit(hit.DepthTier, head, moving);
            _sfx.Play("hit", burst ? 0.8 : 1.0, 25, permitOverlap: true);
            if (head) _sfx.Play("hit", gain: 0.7, delayMs: 80, permitOverlap: true);
            // In a burst, the first hit board's head anchor is kept and ShowBurstResult later
            // shows one combined popup. A single shot gets a popup only for a head or moving hit.
            if (burst)
            {
                _burstBoards.Add(hit);
                _burstAnchor ??= ScreenHeadAnchor(hit);
            }
            else if (head || moving) ShowScorePopup(ScreenHeadAnchor(hit), pts, head, moving);
        }

        /// <summary>
        /// Converts the target's scene-space head anchor into field coordinates for popup
        /// placement.
        /// </summary>
        private Point ScreenHeadAnchor(TargetActor t)
        {
            var hb = t.HeadAnchor();
            var (sx, sy) = _view.ToScreen(hb.X, hb.Y);
            return new Point(sx, sy);
        }

        /// <summary>
        /// Null means the burst is not finished yet. The anchor prefers the first hit board's head
        /// and falls back to the first impact point. The burst state is cleared even when nothing
        /// is shown. Nothing is shown without an anchor, or when the burst had no hits and no
        /// deduction. The text is amber for a full burst, red for zero hits, and normal otherwise.
        /// </summary>
        private void ShowBurstResult(BurstResult? r)
        {
            if (r == null) return;
            Point? anchor = _burstAnchor ?? _burstFirstImpact;
            _burstBoards.Clear(); _burstAnchor = null;
            if (anchor is not { } a || (r.Hits == 0 && r.Deduction == 0)) return;
            ShowPopupText(a, r.PopupText, r.Full ? BAmber : r.Hits == 0 ? BRed : BText);
        }

        private void AddImpactMark(double x, double y, bool hit)
        {
            // The ring radius is 4.5 times the HUD scale, with a minimum of 3.5 px. Hits and
            // misses use different stroke colours.
            double r = Math.Max(3.5, 4.5 * _hm.Scale);
            var ring = new Ellipse
            {
                Width = 2 * r, Height = 2 * r, StrokeThickness = Math.Max(1.5, 1.4 * _hm.Scale),
                Stroke = new SolidColorBrush(hit ? Color.FromRgb(255, 210, 122) : Color.FromRgb(232, 232, 232)),
                Fill = new SolidColorBrush(Color.FromArgb(85, 0, 0, 0)),
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(ring, x - r); Canvas.SetTop(ring, y - r);
            _fx.Children.Add(ring);
            _marks.Add((ring, 0));
            // Only the 12 newest marks are kept. The oldest is removed first, both from the canvas
            // and from the list.
            while (_marks.Count > 12) { _fx.Children.Remove(_marks[0].ring); _marks.RemoveAt(0); }
        }

        /// <summary>
        /// Each mark holds 0.85 opacity for 0.5 s, then fades linearly to 0 at 0.9 s and is
        /// removed. For example, at age 0.7 the opacity is 0.85 × 0.5 = 0.425. List entries are
        /// value tuples, so the new age has to be written back.
        /// </summary>
        private void UpdateImpactMarks(double dt)
        {
            for (int i = _marks.Count - 1; i >= 0; i--)
            {
                var (ring, age) = _marks[i];
                age += dt;
                if (age >= 0.9)
                { _fx.Children.Remove(ring); _marks.RemoveAt(i); continue; }
                ring.Opacity = age < 0.5 ? 0.85
                             : 0.85 * (1 - (age - 0.5) / 0.4);
                _marks[i] = (ring, age);
            }
        }

        private void ClearImpactMarks()
        {
            foreach (var (ring, _) in _marks) _fx.Children.Remove(ring);
            _marks.Clear();
        }
        private void OnKey(object? sender, KeyEventArgs e)
        {
            // Holding Shift with F5 or F6 steps backwards through the sound list. Each handled key
            // is marked so it goes no further.
            if (e.Key == Key.R) { _session.TryReload(); e.Handled = true; }
            else if (e.Key == Key.F3) { ToggleDebugSockets(); e.Handled = true; }
            else if (e.Key == Key.F5) { CycleFireSound((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1); e.Handled = true; }
            else if (e.Key == Key.F6) { CycleReloadSound((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1); e.Handled = true; }
            else if (e.Key == Key.Space || e.Key == Key.P) { TogglePause(); e.Handled = true; }
        }

        // ---------------------------------------------------------------- round
        private void EndRound()
        {
            // Setting _roundShown first stops OnRender from calling this again for the same round.
            // Targets, popups and marks are cleared before the summary appears.
            _roundShown = true;
            ClearTargets();
            ClearPopups();
            ClearImpactMarks();

            // The score event is tagged with the theme id. ApplyRound files it under the
            // level-and-difficulty key, is given whether the round counts, and reports whether it
            // set a new best.
            var ev = _session.ToScoreEvent();
            ev.ThemeId = _settings.ThemeId;
            bool counted = _session.CountsForBest;
            string key = PersonalBestBook.LevelKey(_session.Level, _session.Difficulty);
            bool isNew = _bests.ApplyRound(key, ev, counted);

            // Forward-only progression: best score at a qualifying difficulty can unlock the next level.
            int unlockedBefore = _settings.UnlockedLevel;
            // UnlockAfterRound returns the highest unlocked level after this round. Only an
            // increase is stored, copied into the event, and used to offer a Play-next button; the
            // button needs the level to be present in Levels.
            int unlockedAfter = LevelCatalog.UnlockAfterRound(unlockedBefore, _session.Level, _session.Difficulty, ev.Score, counted);
            LevelInfo? unlockedLevel = null;
            if (unlockedAfter > unlockedBefore)
            {
                _settings.UnlockedLevel = unlockedAfter;
                ev.UnlockedLevel = unlockedAfter;
                unlockedLevel = Levels.FirstOrDefault(l => l.Level == unlockedAfter);
                RefreshLevelRows();
            }

            // The summary is shown before the events fire. SettingsChanged fires only when a new
            // best or an unlock changed stored data.
            ShowSummary(ev, counted, unlockedLevel);
            RoundCompleted?.Invoke(this, ev);
            if (unlockedLevel != null) LevelUnlocked?.Invoke(this, unlockedLevel);
            if (isNew || unlockedLevel != null) SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Start()
        {
            // Starts a fresh round. ConfigureSession runs before _session.Start, so the session
            // starts with the current level, weapon and difficulty. The overlay, summary, popups
            // and hint are cleared, recoil is reset, and focus moves to the field for keyboard
            // input.
            EnsureBuilt();
            ClearTargets();
            _roundShown = false;
            _overlay.Visibility = Visibility.Collapsed;
            HideSummary();
            ClearPopups();
            _hintT = 0;
            ConfigureSession();
            _recoilFx.Reset();
            _session.Start();
            _field.Focus();
            RefreshHud();
        }

        public void Stop()
        {
            // Stops sound and the session and clears the targets. The start card comes back only
            // once the UI exists.
            _sfx.StopAll();
            _session.Stop();
            ClearTargets();
            HideSummary();
            ClearPopups();
            if (_built) ShowStartCard();
        }

        public void SetPaused(bool paused)
        {
            // Pausing stops all sounds. The overlay then follows the session's own state: the
            // pause card if it reports paused, hidden if it is running and not paused. Before the
            // build only the session changes.
            _session.SetPaused(paused);
            if (paused) _sfx.StopAll();
            if (!_built) return;
            if (_session.Paused) ShowPauseCard();
            else if (_session.Running) _overlay.Visibility = Visibility.Collapsed;
            RefreshHud();
        }

        public void TogglePause() => SetPaused(!_session.Paused);

        public bool IsCollapsed { get; private set; } = false;
        public bool IsFullscreen { get; private set; } = false;
        public bool WantAutoFullscreen { get; set; } = true;
        public void SetCollapsed(bool collapsed)
        {
            // Repeating the current value does nothing. Collapsing a running round marks it
            // abandoned and pauses it. SettingsChanged fires because the collapsed state is saved
            // in settings.
            if (IsCollapsed == collapsed) return;
            IsCollapsed = collapsed;
            _settings.Collapsed = collapsed;
            if (collapsed) _sfx.StopAll();
            if (collapsed && _session.Running) { _session.MarkAbandoned(); SetPaused(true); }
            // Collapsed hides the whole control.
            Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            CollapsedChanged?.Invoke(this, EventArgs.Empty);
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetFullscreen(bool fullscreen)
        {
            // This control only raises FullscreenChanged. Relayout is queued at Loaded dispatcher
            // priority, which runs after pending layout work, so it sees the new size.
            if (IsFullscreen == fullscreen) return;
            IsFullscreen = fullscreen;
            FullscreenChanged?.Invoke(this, EventArgs.Empty);
            Dispatcher.BeginInvoke(new Action(Relayout), DispatcherPriority.Loaded);
        }

        public void SetDifficulty(Difficulty d)
        {
            // Changing difficulty during a round restarts it; otherwise only the session
            // configuration changes. Level rows refresh because requirement texts depend on
            // difficulty.
            if (_settings.Difficulty == d) return;
            _settings.Difficulty = d;
            if (_session.Running) Start();
            else ConfigureSession();
            RefreshLevelRows();
            RefreshHud();
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetTheme(string id)
        {
            // Selecting a theme hops to its level (which loads the theme).
            string resolved = ThemeCatalog.Resolve(id, AvailableThemes);
            // An id whose resolved theme belongs to no level changes nothing. Otherwise the level
            // switch loads the theme.
            if (LevelCatalog.LevelOfTheme(resolved) is int l) SetLevel(l);
        }

        /// Theme only — no level, weapon, or best-score changes. Returns false if nothing changed.
        private bool ApplyTheme(string id)
        {
            // The comparison ignores case. The method returns false only when the resolved id
            // equals the stored id and either no pack is loaded or the loaded pack has that id.
            // Before the build the id is only recorded.
            string resolved = ThemeCatalog.Resolve(id, AvailableThemes);
            if (string.Equals(resolved, _settings.ThemeId, StringComparison.OrdinalIgnoreCase)
                && (_theme == null || _theme.Pack.Id == resolved))
                return false;

            _settings.ThemeId = resolved;
            if (!_built) return true;

            // A running round is marked abandoned and stopped before the swap. Every per-theme
            // cache is reset so BuildLayers recomputes it: lit boards, sounds, variant bitmaps and
            // board aspect.
            bool wasRunning = _session.Running;
            if (wasRunning) _session.MarkAbandoned();
            _sfx.StopAll();
            ClearTargets();
            ClearPopups();
            HideSummary();
            _session.Stop();

            try
            {
                var loaded = ThemeLoader.Load(resolved);
                _theme = loaded;
                _settings.ThemeId = loaded.Pack.Id;
                _lit = new LitBoardCache(loaded.Pack);
                _sfx.LoadFolder(loaded.SfxDir);
                _variantBmps.Clear();
                _boardAspect = 0.5;
                BuildLayers();
            }
            catch (Exception ex)
            {
                // Returning true after a failure keeps ApplyLevel from restarting a round or
                // putting the start card over the error message.
                ShowMessageCard($"Theme load failed: {ex.Message}");
                return true;
            }

            // After a successful load, a round that was running restarts on the new theme;
            // otherwise the start card returns.
            if (wasRunning) Start();
            else { _roundShown = false; ShowStartCard(); }
            return true;
        }

        public void SetMute(bool mute)
        {
            _settings.Mute = mute;
            _sfx.Mute = mute;
            RefreshHud();
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetFireSound(string id, bool preview = true)
        {
            // A blank id becomes the default, and the id is trimmed and compared ignoring case.
            // Without preview, an unchanged id returns without raising SettingsChanged. With
            // preview, the sound plays, or the fallback if it isn't loaded, and the description
            // shows for 2 s even when unchanged.
            id = string.IsNullOrWhiteSpace(id) ? SoundOptions.DefaultFire : id.Trim();
            bool changed = !string.Equals(_settings.FireSoundId, id, StringComparison.OrdinalIgnoreCase);
            if (!changed && !preview) return;
            _settings.FireSoundId = id;
            if (preview)
            {
                _sfx.Play(_sfx.Has(id) ? id : SoundOptions.FallbackFire, 1.0, 0, permitOverlap: true);
                Hint(SoundHint(id), 2);
            }
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetReloadSound(string id, bool preview = true)
        {
            // Follows the same rules as SetFireSound, applied to the reload sound and its own
            // default and fallback.
            id = string.IsNullOrWhiteSpace(id) ? SoundOptions.DefaultReload : id.Trim();
            bool changed = !string.Equals(_settings.ReloadSoundId, id, StringComparison.OrdinalIgnoreCase);
            if (!changed && !preview) return;
            _settings.ReloadSoundId = id;
            if (preview)
            {
                _sfx.Play(_sfx.Has(id) ? id : SoundOptions.FallbackReload, 1.0, 0, permitOverlap: true);
                Hint(SoundHint(id), 2);
            }
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void CycleFireSound(int step = 1) => SetFireSound(Cycle(FireSoundIds, FireSoundId, step));
        public void CycleReloadSound(int step = 1) => SetReloadSound(Cycle(ReloadSoundIds, ReloadSoundId, step));

        /// <summary>
        /// Returns the id that is step places after current, wrapping in both directions. An empty
        /// list keeps current, and an unknown current goes to the first id. For example, with 4
        /// ids, current at index 0 and step −1: (0 − 1) % 4 = −1, then (−1 + 4) % 4 = 3, the last
        /// id.
        /// </summary>
        private static string Cycle(IReadOnlyList<string> ids, string current, int step)
        {
            if (ids.Count == 0) return current;
            int idx = -1;
            for (int i = 0; i < ids.Count; i++)
                if (string.Equals(ids[i], current, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            if (idx < 0) return ids[0];
            int n = (idx + step) % ids.Count;
            return ids[(n + ids.Count) % ids.Count];
        }

        public void BindSettings(RangeSettings s)
        {
            // Blank sound ids become defaults, stored bests are merged, and legacy best keys are
            // migrated. s.ThemeId is not read, because the theme follows the level.
            _settings.Difficulty = s.Difficulty;
            _settings.FireSoundId = string.IsNullOrWhiteSpace(s.FireSoundId) ? SoundOptions.DefaultFire : s.FireSoundId;
            _settings.ReloadSoundId = string.IsNullOrWhiteSpace(s.ReloadSoundId) ? SoundOptions.DefaultReload : s.ReloadSoundId;
            _settings.Mute = s.Mute;
            _sfx.Mute = s.Mute;
            _settings.AutoFullscreen = s.AutoFullscreen;
            WantAutoFullscreen = s.AutoFullscreen;
            _bests.Merge(s.Bests);
            MigrateLegacyBests();

            // LevelProgress.Bind reconciles the unlocked and current level with the catalog.
            // ApplyLevel then loads the matching weapon and theme. A running round at a different
            // difficulty is marked abandoned, and the session is reconfigured afterwards.
            var (maxUnlocked, level) = LevelProgress.Bind(LevelCatalog, _settings.UnlockedLevel, CurrentLevel, s);
            _settings.UnlockedLevel = maxUnlocked;
            ApplyLevel(level);
            if (_session.Running && _session.Difficulty != s.Difficulty) _session.MarkAbandoned();
            ConfigureSession();
            RefreshLevelRows();
            SetCollapsed(s.Collapsed);
            RefreshHud();
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rebinds with a new difficulty and mute setting, keeping the remaining values at their
        /// current state.
        /// </summary>
        public void BindSettings(Difficulty difficulty, bool mute) =>
            BindSettings(new RangeSettings { Difficulty = difficulty, Mute = mute, Collapsed = IsCollapsed,
                AutoFullscreen = WantAutoFullscreen, FireSoundId = _settings.FireSoundId,
                ReloadSoundId = _settings.ReloadSoundId, Level = CurrentLevel,
                UnlockedLevel = _settings.UnlockedLevel });

        /// <summary>
        /// A snapshot for saving. Collapsed and AutoFullscreen come from the live properties, and
        /// Bests comes from the book's snapshot.
        /// </summary>
        public RangeSettings GetSettings() => new()
        {
            Difficulty = _settings.Difficulty,
            Mute = _settings.Mute,
            Collapsed = IsCollapsed,
            AutoFullscreen = WantAutoFullscreen,
            FireSoundId = _settings.FireSoundId,
            ReloadSoundId = _settings.ReloadSoundId,
            Bests = _bests.Snapshot(),
            ThemeId = _settings.ThemeId,
            Level = CurrentLevel,
            UnlockedLevel = _settings.UnlockedLevel,
        };

        public const string GameId = "evnoza-range-v1";
        /// <summary>
        /// Single store for difficulty, level, unlocked level, sound ids, mute and theme id. The
        /// public getters read from it.
        /// </summary>
        private readonly RangeSettings _settings = new();
        private readonly PersonalBestBook _bests = new();
        private readonly GameSession _session = new();
        private readonly SfxPlayer _sfx = new();

        private IReadOnlyList<ThemeInfo>? _themes;
        private LoadedTheme? _theme;
        private LitBoardCache? _lit;
        private Canvas _field = null!;
        private Canvas _scene = null!;
        private Canvas _fx = null!;
        private Canvas _debug = null!;
        private Canvas _popTop = null!;
        private Canvas _popLayer = null!;
        private Image _plate = null!;
        private Border _overlay = null!;
        private TextBlock _overlayText = null!;
        private Ellipse _flash = null!;
        private bool _built;
        private bool _roundShown;
        private bool _debugOn;
        private double _flashT;
        private Point? _burstAnchor;
        private Point? _burstFirstImpact;

        private Grid _hud = null!;
        private Border _timerPill = null!;
        private Border _ammoPill = null!;
        private Border _scorePill = null!;
        private Border _ctrlPill = null!;
        private Border _hintPill = null!;
        private Border _reloadPrompt = null!;
        private Border _reloadTrack = null!;
        private Border _reloadFill = null!;
        private Border _rightPanel = null!;
        private Rectangle _rightSep = null!;
        private StackPanel _rightCol = null!;
        private StackPanel _pips = null!;
        private StackPanel _counters = null!;
        private StackPanel _ctrlRow = null!;
        private TextBlock _tWeapon = null!;
        private Run _rWpnInline = null!;
        private Run _rAmmo = null!;
        private Rectangle? _lvlSep;
        private TextBlock _tTimer = null!;
        private TextBlock _tAmmo = null!;
        private TextBlock _tScore = null!;
        private TextBlock _tBest = null!;
        private TextBlock _tStreak = null!;
        private TextBlock _tHint = null!;
        private TextBlock _tPrompt = null!;
        private Run _rHostiles = null!;
        private Run _rHeadshots = null!;
        private Run _rCiv = null!;
        private TextBlock _cHostiles = null!;
        private TextBlock _cHeadshots = null!;
        private TextBlock _cCiv = null!;
        private TextBlock _muteBtn = null!;
        private TextBlock _pauseBtn = null!;
        private double _hintT;
        private double _pulseT;
        private double _summaryAge;

        private Grid _summary = null!;
        private Border _card = null!;
        private Border _playAgain = null!;
        private StackPanel _cardStack = null!;
        private Grid _sumGrid = null!;
        private TextBlock _sumTitle = null!;
        private TextBlock _sumScore = null!;
        private TextBlock _sumPts = null!;
        private TextBlock _sumBest = null!;
        private TextBlock _tPlayAgain = null!;
        private TextBlock _sumUnlock = null!;
        private TextBlock _tPlayNext = null!;
        private Border _playNext = null!;
        private StackPanel _sumButtons = null!;
        private int? _sumNextLevel;
        private StackPanel _sumScoreRow = null!;
        private StackPanel _sumScoreBlock = null!;
        private bool _sumNew;
        private bool _sumCounted;
        private int? _sumPrev;
        private string _sumDiff = "";

        private LevelCatalog? _levelCat;
        private TextBlock _scTitle = null!;
        private TextBlock _scReq = null!;
        private StackPanel _scLevels = null!;
        private StackPanel _scStack = null!;

        /// <summary>
        /// Live actors in spawn order. Each actor's Root sits in _slots under its socket's
        /// CoverLayerId.
        /// </summary>
        private readonly List<TargetActor> _targets = new();
        private readonly Dictionary<string, Canvas> _slots = new();
        private readonly Dictionary<string, Image> _coverImgs = new();
        /// <summary>
        /// For each cover: its alpha bytes, bitmap width and height, and world depth, as read by
        /// CoverBlocks.
        /// </summary>
        private readonly Dictionary<string, (byte[] alpha, int w, int h, double depth)> _coverMask = new();
        private readonly Dictionary<string, Rectangle> _lidShadows = new();
        private readonly Dictionary<string, BitmapImage> _variantBmps = new();
        /// <summary>
        /// Starting view used until the first Relayout computes the real mapping.
        /// </summary>
        private SceneView _view = new(1920, 1080, 1920, 1080, 1, 0, 0);
        private readonly HashSet<string> _usable = new();
        private readonly HashSet<string> _slideUsable = new();
        /// <summary>
        /// Both defaults are replaced in BuildLayers. ApplyTheme resets _boardAspect to 0.5 because
        /// BuildLayers only raises it.
        /// </summary>
        private double _boardAspect = 0.5;
        private double _headFrac = 0.12;
        private readonly MatrixTransform _fieldXf = new();
        private readonly RecoilModel _recoilFx = new();
        private TimeSpan _last = TimeSpan.Zero;
        /// <summary>
        /// Boards hit during the current burst. Cleared when a burst starts and in ShowBurstResult.
        /// </summary>
        private readonly HashSet<TargetActor> _burstBoards = new();
        private readonly List<(Ellipse ring, double age)> _marks = new();
        /// <summary>
        /// Starting pip layout. RebuildPips replaces it whenever the weapon's magazine size
        /// differs.
        /// </summary>
        private PipLayout _pipLayout = PipLayout.For(DifficultyConfig.MagSize);
        private readonly List<(Rectangle pip, int row, int col)> _pipCells = new();
        private readonly List<StackPanel> _pipRowPanels = new();
        private readonly List<(TextBlock btn, int level)> _lvlBtns = new();
        private readonly Dictionary<Difficulty, TextBlock> _diffBtns = new();
        private HudMetrics _hm = HudMetrics.For(1280, 720);
        private string _hintText = "";
        /// <summary>
        /// Each popup with its age and base position. AnimateHud raises it from the base y as it
        /// ages.
        /// </summary>
        private readonly List<(Border pop, double age, double x, double y)> _popups = new();
        private readonly List<(TextBlock value, TextBlock label)> _sumCells = new();
        private readonly List<(Border pill, TextBlock label, int level)> _scPills = new();

        public event EventHandler? SettingsChanged;
        public event EventHandler? FullscreenChanged;
        public event EventHandler? CollapsedChanged;
        public event EventHandler<ScoreEvent>? RoundCompleted;

        public bool IsPaused => _session.Paused;
        /// <summary>True while a round is running, paused included.</summary>
        public bool IsRunning => _session.Running;
        public Difficulty Difficulty => _settings.Difficulty;
        public bool Mute => _settings.Mute;
        public string FireSoundId => _settings.FireSoundId;
        public string ReloadSoundId => _settings.ReloadSoundId;
        public IReadOnlyList<string> FireSoundIds => _sfx.OptionIds("fire_");
        public IReadOnlyList<string> ReloadSoundIds => _sfx.OptionIds("reload_");
        public static string DescribeSound(string id) => SoundOptions.Describe(id);
        public string ScoreSummary => _session.ScoreSummary;

        public string ThemeId
        {
            get => _settings.ThemeId;
            set => SetTheme(value);
        }

        public string ThemeName
        {
            get
            {
                string? name = _theme?.Pack.Name;
                return string.IsNullOrEmpty(name) ? _settings.ThemeId : name;
            }
        }

        /// <summary>
        /// Theme list loaded lazily on first use and kept afterwards.
        /// </summary>
        public IReadOnlyList<ThemeInfo> AvailableThemes => _themes ??= ThemeCatalog.Available(null);
        public IReadOnlyDictionary<string, PersonalBest> Bests => _bests.All;

        public string BestKey(Difficulty? d = null) =>
            PersonalBestBook.LevelKey(CurrentLevel, d ?? _settings.Difficulty);

        /// <summary>
        /// Best for the current level at the current difficulty.
        /// </summary>
        public PersonalBest? CurrentBest => _bests.Get(BestKey());

        public void ResetBests(string? key = null)
        {
            // Nothing is refreshed or raised unless Reset reports a change.
            if (!_bests.Reset(key)) return;
            RefreshHud();
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each level with a legacy best key has its old entry moved into that level's key.
        /// </summary>
        private void MigrateLegacyBests()
        {
            foreach (var level in LevelCatalog.Levels)
                if (!string.IsNullOrWhiteSpace(level.LegacyBestKey))
                    _bests.MigrateLegacy(level.LegacyBestKey!, level.Level);
        }

        private HudWeapon HudWeaponNow => new(_session.Weapon.HudName, _session.Weapon.MagSize);

        private void PlayFire()
        {
            var w = _session.Weapon;
            // A weapon flagged UserSoundOverride plays the player's chosen fire sound; any other
            // weapon plays its own. An id the player hasn't loaded falls back.
            string id = w.UserSoundOverride ? _settings.FireSoundId : w.FireSoundId;
            _sfx.Play(_sfx.Has(id) ? id : SoundOptions.FallbackFire, permitOverlap: true);
        }

        private void PlayBurstSound(int rounds)
        {
            // Plays the weapon's burst sound for this round count with overlap off. If there is
            // none, or it isn't loaded, the normal fire sound plays instead.
            string? id = _session.Weapon.Burst?.SoundFor(rounds);
            if (id != null && _sfx.Has(id)) { _sfx.Play(id, permitOverlap: false); return; }
            PlayFire();
        }

        private void PlayReload()
        {
            var w = _session.Weapon;
            string id = w.UserSoundOverride ? _settings.ReloadSoundId : w.ReloadSoundId;
            // Subscribed to ReloadStarted in EnsureBuilt. The same override rule as PlayFire
            // applies, and the weapon's delay is converted from seconds to milliseconds.
            _sfx.Play(_sfx.Has(id) ? id : SoundOptions.FallbackReload, delayMs: w.ReloadSoundDelay * 1000, permitOverlap: true);
        }

        private string SoundHint(string id)
        {
            string msg = SoundOptions.Describe(id);
            // When the weapon keeps its own sound, the hint says so, because a chosen sound would
            // not be heard with this weapon.
            return msg + (CurrentWeapon.UserSoundOverride ? "" : $"  ·  the {CurrentWeapon.Name} keeps its own sound");
        }

        private void UpdateRecoil(double dt)
        {
            // The recoil offset for the current field height becomes a uniform scale plus
            // translation. The matrix is assigned only when it differs from the current one.
            _recoilFx.Update(dt);
            double w = _field.ActualWidth, h = _field.ActualHeight;
            var (dx, dy) = _recoilFx.Offset(h);
            var (scale, tx, ty) = RecoilModel.Transform(dx, dy, w, h);
            var m = new Matrix(scale, 0, 0, scale, tx, ty);
            if (_fieldXf.Matrix != m) _fieldXf.Matrix = m;
        }

        // ---------------------------------------------------------------- hud
        private static Brush Frozen(Brush b)
        {
            // The palette brushes are static and shared by many elements. Freezing them makes them
            // read-only.
            b.Freeze();
            return b;
        }

        private static DropShadowEffect TextShadow()
        {
            // Each call returns a new frozen shadow effect.
            var fx = new DropShadowEffect { Color = Colors.Black, Direction = 315, ShadowDepth = 1, BlurRadius = 3, Opacity = 0.85 };
            fx.Freeze();
            return fx;
        }

        /// <summary>
        /// Text defaults to right alignment with hit testing off. Mono text defaults to SemiBold
        /// weight.
        /// </summary>
        private static TextBlock Txt(Brush b, bool mono = false, FontWeight? weight = null) => new()
        {
            Foreground = b,
            FontFamily = mono ? Mono : Ui,
            FontWeight = weight ?? (mono ? FontWeights.SemiBold : FontWeights.Normal),
            IsHitTestVisible = false,
            TextAlignment = TextAlignment.Right,
        };

        private static Border Pill(UIElement child, HorizontalAlignment ha, VerticalAlignment va) => new()
        {
            Background = BBacking,
            Child = child,
            HorizontalAlignment = ha,
            VerticalAlignment = va,
            IsHitTestVisible = false,
        };

        /// <summary>
        /// Creates the HUD elements once. Sizes, paddings and margins are set later by LayoutHud.
        /// The right panel holds an ammo pill (weapon label, count, pips, reload bar) and a score
        /// pill (score, best, streak, counters), and LayoutHud arranges the two.
        /// </summary>
        private Grid BuildHudOverlay()
        {
            var grid = new Grid { ClipToBounds = true };

            _tTimer = Txt(BText, true);
            _tTimer.TextAlignment = TextAlignment.Center;
            _tTimer.Effect = TextShadow();
            _timerPill = Pill(_tTimer, HorizontalAlignment.Center, VerticalAlignment.Top);
            _timerPill.Background = BPanel;

            _tAmmo = Txt(BText, true);
            _rWpnInline = new Run("") { Foreground = BMuted, FontFamily = Ui, FontWeight = FontWeights.Normal };
            _rAmmo = new Run("");
            _tAmmo.Inlines.Add(_rWpnInline);
            _tAmmo.Inlines.Add(_rAmmo);
            _tWeapon = Txt(BMuted);
            _pips = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Right, IsHitTestVisible = false };
            RebuildPips(CurrentWeapon.MagSize);
            // RefreshHud sets the fill width from ReloadProgress. Hidden rather than Collapsed
            // keeps the bar's space reserved, so the panel height doesn't change when a reload
            // starts.
            _reloadFill = new Border { Background = BAmber, HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            _reloadTrack = new Border { Background = BPipOff, Child = _reloadFill, Visibility = Visibility.Hidden };
            var ammoCol = new StackPanel();
            ammoCol.Children.Add(_tWeapon);
            ammoCol.Children.Add(_tAmmo);
            ammoCol.Children.Add(_pips);
            ammoCol.Children.Add(_reloadTrack);
            _ammoPill = Pill(ammoCol, HorizontalAlignment.Right, VerticalAlignment.Top);
            _ammoPill.Background = null;

            _tScore = Txt(BText, true);
            _tBest = Txt(BMuted);
            _tStreak = Txt(BMuted);
            _cHostiles = Counter("Hostiles", BBlue, out _rHostiles);
            _cHeadshots = Counter("Headshots", BAmber, out _rHeadshots);
            _cCiv = Counter("CIV", BRed, out _rCiv);
            _counters = new StackPanel();
            _counters.Children.Add(_cHostiles);
            _counters.Children.Add(_cHeadshots);
            _counters.Children.Add(_cCiv);
            var scoreCol = new StackPanel();
            scoreCol.Children.Add(_tScore);
            scoreCol.Children.Add(_tBest);
            scoreCol.Children.Add(_tStreak);
            scoreCol.Children.Add(_counters);
            _scorePill = Pill(scoreCol, HorizontalAlignment.Right, VerticalAlignment.Top);
            _scorePill.Background = null;

            _rightSep = new Rectangle { Fill = BPanelLine, IsHitTestVisible = false };
            _rightCol = new StackPanel { IsHitTestVisible = false, Effect = TextShadow() };
            _rightCol.Children.Add(_ammoPill);
            _rightCol.Children.Add(_rightSep);
            _rightCol.Children.Add(_scorePill);
            _rightPanel = new Border
            {
                Background = BPanel, Child = _rightCol,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
            };

            _ctrlRow = new StackPanel { Orientation = Orientation.Horizontal };
            // One flat button per difficulty, each bound through its own loop variable.
            foreach (var d in new[] { Difficulty.Easy, Difficulty.Medium, Difficulty.Hard })
            {
                var btn = FlatButton(d == Difficulty.Medium ? "Med" : d.ToString(), () => SetDifficulty(d));
                _diffBtns[d] = btn;
                _ctrlRow.Children.Add(btn);
            }
            // Level buttons exist only when the catalog has more than one level. n copies the
            // level number for the click closure.
            if (LevelCatalog.MaxLevel > 1)
            {
                _lvlSep = new Rectangle { Width = 1, Fill = BPipOff, Margin = new Thickness(4, 3, 4, 3) };
                _ctrlRow.Children.Add(_lvlSep);
                foreach (var level in LevelCatalog.Levels)
                {
                    int n = level.Level;
                    var btn = FlatButton($"L{n}", () => OnLevelButton(n));
                    btn.ToolTip = $"Level {n} · {level.Name} · {LevelCatalog.Weapon(level.WeaponId).Name}";
                    _lvlBtns.Add((btn, n));
                    _ctrlRow.Children.Add(btn);
                }
            }
            _muteBtn = FlatButton("Sound on", () => SetMute(!_settings.Mute));
            _pauseBtn = FlatButton("Pause", TogglePause);
            _ctrlRow.Children.Add(new Rectangle { Width = 1, Fill = BPipOff, Margin = new Thickness(4, 3, 4, 3) });
            _ctrlRow.Children.Add(_muteBtn);
            _ctrlRow.Children.Add(_pauseBtn);
            _ctrlPill = Pill(_ctrlRow, HorizontalAlignment.Left, VerticalAlignment.Top);
            // The control pill is the only HUD pill with hit testing on, so clicks elsewhere on
            // the HUD pass through to the field.
            _ctrlPill.IsHitTestVisible = true;

            _tHint = Txt(BMuted);
            _tHint.TextAlignment = TextAlignment.Center;
            _tHint.TextTrimming = TextTrimming.CharacterEllipsis;
            _hintPill = Pill(_tHint, HorizontalAlignment.Center, VerticalAlignment.Bottom);
            // The hint starts invisible, and AnimateHud sets its opacity every frame.
            _hintPill.Opacity = 0;

            _tPrompt = Txt(BRed, weight: FontWeights.Bold);
            _tPrompt.Text = "RELOAD  [R]";
            _tPrompt.TextAlignment = TextAlignment.Center;
            _reloadPrompt = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                BorderBrush = BRed,
                Child = _tPrompt,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(),
            };

            foreach (var el in new UIElement[] { _timerPill, _rightPanel, _ctrlPill, _hintPill, _reloadPrompt })
                grid.Children.Add(el);
            return grid;
        }

        /// <summary>
        /// The action runs on mouse up. Both down and up are marked handled so neither bubbles
        /// further.
        /// </summary>
        private static TextBlock FlatButton(string text, Action click)
        {
            var b = new TextBlock
            {
                Text = text, Foreground = BMuted, FontFamily = Ui, VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand, Background = Brushes.Transparent,
            };
            b.MouseLeftButtonDown += (_, e) => e.Handled = true;
            b.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                click();
            };
            return b;
        }

        /// <summary>
        /// Builds six stat cells in a fixed order, so _sumCells indices match the labels array.
        /// ShowSummary relabels cell 5 for burst weapons. The shade is the returned root, and it
        /// starts collapsed.
        /// </summary>
        private Grid BuildSummary()
        {
            _sumTitle = Txt(BMuted);
            _sumTitle.TextAlignment = TextAlignment.Center;
            _sumScore = Txt(BText, true, FontWeights.Bold);
            _sumScore.TextAlignment = TextAlignment.Center;
            _sumPts = Txt(BMuted);
            _sumPts.TextAlignment = TextAlignment.Center;
            _sumPts.Text = "points";
            _sumBest = Txt(BMuted);
            _sumBest.TextAlignment = TextAlignment.Center;
            _sumScoreRow = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            _sumScoreRow.Children.Add(_sumScore);
            _sumScoreRow.Children.Add(_sumPts);
            _sumUnlock = Txt(BAmber, weight: FontWeights.SemiBold);
            _sumUnlock.TextAlignment = TextAlignment.Center;
            _sumUnlock.Visibility = Visibility.Collapsed;
            _sumScoreBlock = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            _sumScoreBlock.Children.Add(_sumScoreRow);
            _sumScoreBlock.Children.Add(_sumBest);
            _sumScoreBlock.Children.Add(_sumUnlock);

            _sumGrid = new Grid();
            string[] labels = { "Accuracy", "Hits", "Headshots", "CIV hits", "Best streak", "Shots" };
            Brush[] brushes = { BText, BBlue, BAmber, BRed, BText, BText };
            for (int i = 0; i < labels.Length; i++)
            {
                var value = Txt(brushes[i], true);
                value.TextAlignment = TextAlignment.Center;
                var label = Txt(BMuted);
                label.TextAlignment = TextAlignment.Center;
                label.Text = labels[i];
                var cell = new StackPanel();
                cell.Children.Add(value);
                cell.Children.Add(label);
                _sumCells.Add((value, label));
                _sumGrid.Children.Add(cell);
            }

            _tPlayAgain = new TextBlock
            {
                Text = "Play again", Foreground = new SolidColorBrush(Color.FromRgb(20, 21, 22)),
                FontFamily = Ui, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center,
            };
            _playAgain = new Border { Background = BText, Child = _tPlayAgain, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Center };
            _playAgain.MouseLeftButtonDown += (_, e) => e.Handled = true;
            _playAgain.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                // Play again ignores clicks until 0.6 s after the summary opens. _summaryAge
                // resets in ShowSummary and grows in AnimateHud.
                if (_summaryAge > 0.6) Start();
            };
            _playAgain.MouseEnter += (_, _) => _playAgain.Background = BAmber;
            _playAgain.MouseLeave += (_, _) => _playAgain.Background = BText;

            _tPlayNext = new TextBlock { Foreground = BText, FontFamily = Ui, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center };
            _playNext = new Border
            {
                Background = Brushes.Transparent, BorderBrush = BMuted, BorderThickness = new Thickness(1),
                Child = _tPlayNext, Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            _playNext.MouseLeftButtonDown += (_, e) => e.Handled = true;
            _playNext.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                // Play next also needs an unlocked next level and a successful SetLevel before it
                // starts the round.
                if (_summaryAge > 0.6 && _sumNextLevel is int next && SetLevel(next)) Start();
            };
            _playNext.MouseEnter += (_, _) => _playNext.BorderBrush = BAmber;
            _playNext.MouseLeave += (_, _) => _playNext.BorderBrush = BMuted;

            _sumButtons = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _sumButtons.Children.Add(_playAgain);
            _sumButtons.Children.Add(_playNext);

            _cardStack = new StackPanel();
            foreach (var el in new UIElement[] { _sumTitle, _sumScoreBlock, _sumGrid, _sumButtons })
                _cardStack.Children.Add(el);
            _card = new Border
            {
                Background = new SolidColorBrush(CCard), BorderBrush = new SolidColorBrush(CCardLine),
                BorderThickness = new Thickness(1), Child = _cardStack,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };

            // The shade covers the whole area while visible and marks mouse-down handled, so the
            // click goes no further.
            var shade = new Grid { Background = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)), Visibility = Visibility.Collapsed };
            shade.MouseLeftButtonDown += (_, e) => e.Handled = true;
            shade.Children.Add(_card);
            return shade;
        }

        private void LayoutHud(double w, double h)
        {
            // Skipped for fields under 240×60. Every size, margin and visibility rule comes from
            // HudMetrics for this field size.
            if (_hud == null || w < 240 || h < 60) return;
            var m = _hm = HudMetrics.For(w, h);
            var pad = new Thickness(m.Pad * 1.3, m.Pad * 0.55, m.Pad * 1.3, m.Pad * 0.65);
            var radius = new CornerRadius(m.Radius);
            foreach (var pill in new[] { _timerPill, _ammoPill, _scorePill, _ctrlPill, _hintPill })
            {
                pill.CornerRadius = radius;
                pill.Padding = pad;
            }

            _tTimer.FontSize = m.Timer;
            _timerPill.Margin = new Thickness(0, m.Margin, 0, 0);
            _tAmmo.FontSize = m.Ammo;
            _rWpnInline.FontSize = m.Small;
            _tWeapon.FontSize = m.Small;
            _tWeapon.Visibility = m.Compact ? Visibility.Collapsed : Visibility.Visible;
            LayoutPips(m);
            _pips.Margin = new Thickness(0, m.Pad * 0.35, 0, 0);
            _pips.Visibility = m.ShowPips ? Visibility.Visible : Visibility.Collapsed;
            _reloadTrack.Height = m.BarH;
            _reloadTrack.Margin = new Thickness(0, m.Pad * 0.5, 0, 0);
            _reloadTrack.CornerRadius = new CornerRadius(m.BarH / 2);
            _reloadFill.CornerRadius = new CornerRadius(m.BarH / 2);

            _tScore.FontSize = m.Score;
            _tStreak.FontSize = m.Small;
            _tBest.FontSize = m.Small;
            _tBest.Visibility = m.Compact ? Visibility.Collapsed : Visibility.Visible;
            foreach (var c in new[] { _cHostiles, _cHeadshots, _cCiv }) c.FontSize = m.Small;
            _counters.Margin = new Thickness(0, m.Pad * 0.4, 0, 0);
            _counters.Visibility = m.ShowCounters ? Visibility.Visible : Visibility.Collapsed;
            _tStreak.Visibility = m.ShowStreak ? Visibility.Visible : Visibility.Collapsed;

            // The right column is rebuilt on each layout. Compact mode places score, separator and
            // ammo side by side with a 1-px vertical separator; otherwise ammo sits above score
            // with a horizontal separator.
            _rightCol.Children.Clear();
            _ammoPill.Margin = _scorePill.Margin = new Thickness(0);
            if (m.Compact)
            {
                _rightCol.Orientation = Orientation.Horizontal;
                _rightCol.Children.Add(_scorePill);
                _rightCol.Children.Add(_rightSep);
                _rightCol.Children.Add(_ammoPill);
                _rightSep.Width = 1;
                _rightSep.Height = double.NaN;
                _rightSep.VerticalAlignment = VerticalAlignment.Stretch;
                _rightSep.Margin = new Thickness(0, m.Pad * 0.9, 0, m.Pad * 0.9);
                _scorePill.VerticalAlignment = _ammoPill.VerticalAlignment = VerticalAlignment.Top;
                _ammoPill.HorizontalAlignment = _scorePill.HorizontalAlignment = HorizontalAlignment.Right;
            }
            else
            {
                _rightCol.Orientation = Orientation.Vertical;
                _rightCol.Children.Add(_ammoPill);
                _rightCol.Children.Add(_rightSep);
                _rightCol.Children.Add(_scorePill);
                _rightSep.Height = 1;
                _rightSep.Width = double.NaN;
                _rightSep.HorizontalAlignment = HorizontalAlignment.Stretch;
                _rightSep.Margin = new Thickness(m.Pad * 1.3, m.Pad * 0.3, m.Pad * 1.3, m.Pad * 0.3);
                _ammoPill.HorizontalAlignment = _scorePill.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            _rightCol.Margin = new Thickness(0);
            _rightPanel.CornerRadius = radius;
            _rightPanel.Padding = new Thickness(0, m.Pad * 0.2, 0, m.Pad * 0.2);
            _rightPanel.Margin = new Thickness(0, m.Margin, m.Margin, 0);

            foreach (var child in _ctrlRow.Children)
            {
                if (child is TextBlock tb)
                {
                    tb.FontSize = m.Ctrl;
                    tb.Padding = new Thickness(m.Ctrl * 0.55, m.Ctrl * 0.2, m.Ctrl * 0.55, m.Ctrl * 0.25);
                }
            }
            _ctrlPill.Padding = new Thickness(m.Pad * 0.4);
            _ctrlPill.VerticalAlignment = m.Compact ? VerticalAlignment.Bottom : VerticalAlignment.Top;
            _ctrlPill.Margin = new Thickness(m.Margin, m.Margin, 0, m.Margin);
            _ctrlPill.Visibility = m.ShowControls ? Visibility.Visible : Visibility.Collapsed;

            _tHint.FontSize = m.Hint;
            _hintPill.Margin = new Thickness(0, 0, 0, m.Margin);
            // The hint is half the field width. In compact mode with controls visible, it gets the
            // width left after twice the control pill plus its margins, which keeps it clear of
            // the pill. For example, field 800, pill 250 and margin 10 give 800 − 2 × 270 = 260.
            // Below 120 the hint is hidden.
            double hintW = w * 0.5;
            if (m.Compact && m.ShowControls)
            {
                _ctrlPill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                hintW = w - 2 * (_ctrlPill.DesiredSize.Width + m.Margin * 2);
            }
            _tHint.MaxWidth = Math.Max(0, hintW - pad.Left - pad.Right);
            _hintPill.Visibility = m.ShowHint && hintW >= 120 ? Visibility.Visible : Visibility.Collapsed;

            _tPrompt.FontSize = m.Prompt;
            _reloadPrompt.Padding = new Thickness(m.Prompt * 0.7, m.Prompt * 0.25, m.Prompt * 0.7, m.Prompt * 0.3);
            _reloadPrompt.CornerRadius = new CornerRadius(m.Radius * 1.4);
            _reloadPrompt.BorderThickness = new Thickness(Math.Max(1, m.Scale * 1.5));
            // The reload prompt sits at 42% of the field height in compact mode and 56% otherwise.
            _reloadPrompt.Margin = new Thickness(0, h * (m.Compact ? 0.42 : 0.56), 0, 0);

            LayoutStartCard(m);
            LayoutSummary(m, w);
            RefreshHud();
        }

        private void LayoutSummary(HudMetrics m, double w)
        {
            // s scales every summary size, at 0.8× in compact mode. oneRow is true when not
            // compact, or when compact at width ≥ 820 with no Play-next button or width ≥ 1100.
            // Only compact plus oneRow gives 6 columns in 1 row; everything else gets 3×2. For
            // example, compact at 900 wide with Play next shown gives 3×2.
            double s = m.Compact ? m.Scale * 0.8 : m.Scale;
            _sumGrid.ColumnDefinitions.Clear();
            _sumGrid.RowDefinitions.Clear();
            bool oneRow = (!m.Compact || w >= 820) && (!m.Compact || !_sumNextLevel.HasValue || !(w < 1100));
            int cols = m.Compact && oneRow ? 6 : 3;
            int rows = cols == 6 ? 1 : 2;
            for (int i = 0; i < cols; i++)
                _sumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < rows; i++)
                _sumGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Cells are placed row-major: index i goes to column i % cols and row i / cols.
            for (int i = 0; i < _sumGrid.Children.Count; i++)
            {
                var cell = (FrameworkElement)_sumGrid.Children[i];
                Grid.SetColumn(cell, i % cols);
                Grid.SetRow(cell, i / cols);
                cell.Margin = new Thickness(10 * s, 6 * s, 10 * s, 6 * s);
                cell.MinWidth = (m.Compact ? 58 : 96) * s;
                _sumCells[i].value.FontSize = (m.Compact ? 15 : 22) * s;
                _sumCells[i].label.FontSize = (m.Compact ? 10 : 12) * s;
            }

            _cardStack.Orientation = m.Compact ? Orientation.Horizontal : Orientation.Vertical;
            _sumTitle.Visibility = m.Tiny ? Visibility.Collapsed : Visibility.Visible;
            _sumTitle.FontSize = (m.Compact ? 10.5 : 13) * s;
            _sumScore.FontSize = (m.Compact ? 22 : 46) * s;
            _sumPts.FontSize = (m.Compact ? 10 : 12) * s;
            _sumBest.FontSize = (m.Compact ? 10 : 13) * s;
            _sumUnlock.FontSize = (m.Compact ? 10.5 : 14) * s;
            _sumUnlock.Margin = new Thickness(0, m.Compact ? 1 * s : 6 * s, 0, 0);
            _sumTitle.Margin = new Thickness(0, 0, m.Compact ? 10 * s : 0, 2 * s);
            _sumScoreRow.Orientation = m.Compact ? Orientation.Horizontal : Orientation.Vertical;
            _sumScore.Margin = new Thickness(0);
            _sumPts.Margin = m.Compact ? new Thickness(4 * s, 0, 0, 3 * s) : new Thickness(0);
            _sumPts.VerticalAlignment = m.Compact ? VerticalAlignment.Bottom : VerticalAlignment.Center;
            _sumBest.Margin = new Thickness(0, m.Compact ? 0 : 6 * s, 0, 0);
            _sumScoreBlock.Margin = new Thickness(0, 0, m.Compact ? 10 * s : 0, m.Compact ? 0 : 10 * s);
            _sumTitle.VerticalAlignment = _sumScoreBlock.VerticalAlignment = _sumButtons.VerticalAlignment = VerticalAlignment.Center;
            _sumScore.VerticalAlignment = VerticalAlignment.Center;
            FillBestLine(m.Compact);
            _sumGrid.Margin = new Thickness(0, 0, 0, m.Compact ? 0 : 14 * s);

            _tPlayAgain.FontSize = _tPlayNext.FontSize = (m.Compact ? 12 : 15) * s;
            _playAgain.Padding = new Thickness(22 * s, 7 * s, 22 * s, 8 * s);
            _playAgain.CornerRadius = new CornerRadius(4 * s);
            _playNext.Padding = new Thickness(18 * s, 6 * s, 18 * s, 7 * s);
            _playNext.CornerRadius = new CornerRadius(4 * s);
            _sumButtons.Orientation = m.Compact ? Orientation.Vertical : Orientation.Horizontal;
            _sumButtons.Margin = new Thickness(m.Compact ? 10 * s : 0, 0, 0, 0);
            _playAgain.Margin = new Thickness(0);
            _playNext.Margin = m.Compact ? new Thickness(0, 5 * s, 0, 0) : new Thickness(10 * s, 0, 0, 0);
            _playNext.Visibility = _sumNextLevel.HasValue ? Visibility.Visible : Visibility.Collapsed;
            _card.Padding = m.Compact ? new Thickness(14 * s, 8 * s, 14 * s, 8 * s) : new Thickness(34 * s, 22 * s, 34 * s, 24 * s);
            _card.CornerRadius = new CornerRadius(6 * s);
        }

        private void RefreshHud()
        {
            // Runs every frame. SetText and the reference checks skip writes when nothing changed.
            if (!_built) return;
            var st = _session.Stats;
            bool live = _session.Running || _session.RoundOver;
            // With no live round the timer shows the full round length. It turns amber at 10 s
            // left and red at 5 s. For example, 75.3 s left shows "1:15.3".
            double left = Math.Max(0, live ? _session.TimeLeft : _session.Config.RoundSeconds);
            _tTimer.Text = $"{(int)left / 60}:{left % 60:00.0}";
            _tTimer.Foreground = !live ? BText : left <= 5 ? BRed : left <= 10 ? BAmber : BText;

            int ammo = _session.Ammo;
            var wpn = _session.Weapon;
            // The ammo colour is red when empty and amber at or below the weapon's LowAmmo.
            Brush ammoBrush = ammo == 0 ? BRed : ammo <= wpn.LowAmmo ? BAmber : BText;
            SetText(_rAmmo, $"{ammo} / {wpn.MagSize}");
            SetText(_rWpnInline, _hm.Compact && !_hm.Tiny ? wpn.HudName + "  " : "");
            SetText(_tWeapon, wpn.HudLabel);
            _tAmmo.Foreground = _session.Reloading ? BMuted : ammoBrush;
            // Pips are rebuilt when the current weapon's magazine size differs from the current
            // layout.
            if (_pipLayout.Mag != wpn.MagSize)
            {
                RebuildPips(wpn.MagSize);
                LayoutPips(_hm);
            }
            foreach (var (pip, row, col) in _pipCells)
            {
                var fill = _pipLayout.Lit(row, col, ammo) ? ammoBrush : BPipOff;
                if (!ReferenceEquals(pip.Fill, fill)) pip.Fill = fill;
            }
            _reloadTrack.Visibility = _session.Reloading ? Visibility.Visible : Visibility.Hidden;
            // The fill width is the ammo pill's inner width times reload progress, for example 120
            // px × 0.25 = 30 px.
            if (_session.Reloading && _ammoPill.ActualWidth > 0)
                _reloadFill.Width = Math.Max(0, (_ammoPill.ActualWidth - _ammoPill.Padding.Left - _ammoPill.Padding.Right) * _session.ReloadProgress);

            _tScore.Text = Pts(st.Score);
            var best = CurrentBest;
            _tBest.Text = best == null ? "Best –" : "Best " + Pts(best.Score);
            // Best turns amber while a live, non-abandoned round's score beats the stored best.
            _tBest.Foreground = live && !_session.Abandoned && best != null && st.Score > best.Score ? BAmber : BMuted;
            double mult = _session.StreakMultiplier;
            _tStreak.Text = st.Streak > 1 ? $"streak {st.Streak}  ×{mult:0.00}" : "streak –  ×1.00";
            _tStreak.Foreground = st.Streak > 1 ? BAmber : BMuted;
            _rHostiles.Text = st.Hits.ToString();
            _rHeadshots.Text = st.Headshots.ToString();
            _rCiv.Text = st.FriendlyHits.ToString();

            foreach (var (d, btn) in _diffBtns)
            {
                bool sel = d == _settings.Difficulty;
                btn.Foreground = sel ? BText : BMuted;
                btn.Background = sel ? BSel : Brushes.Transparent;
            }
            foreach (var (btn, level) in _lvlBtns)
            {
                bool sel = level == CurrentLevel;
                bool open = level <= _settings.UnlockedLevel;
                btn.Foreground = sel ? BText : BMuted;
                btn.Background = sel ? BSel : Brushes.Transparent;
                btn.Opacity = open ? 1 : 0.45;
            }
            _muteBtn.Text = _settings.Mute ? "Muted" : "Sound on";
            _pauseBtn.Text = _session.Paused ? "Resume" : "Pause";

            // The reload prompt shows only in an active, unpaused round with an empty magazine and
            // no reload under way.
            bool prompt = _session.Running && !_session.Paused && ammo == 0 && !_session.Reloading;
            _reloadPrompt.Visibility = prompt ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AnimateHud(double dt)
        {
            _pulseT += dt;
            _summaryAge += dt;
            double hintAlpha;
            // A timed hint shows its text and fades out over its last 0.35 s. Otherwise the
            // default hint shows for the first 5 s of an active round, fading during its last
            // second; at 4.5 s elapsed its alpha is 0.5.
            if (_hintT > 0)
            {
                _hintT -= dt;
                _tHint.Text = _hintText;
                hintAlpha = Math.Clamp(_hintT / 0.35, 0, 1);
            }
            else if (_session.Running && !_session.Paused && _session.Elapsed < 5)
            {
                _tHint.Text = DefaultHint;
                hintAlpha = Math.Clamp(5 - _session.Elapsed, 0, 1);
            }
            else hintAlpha = 0;
            _hintPill.Opacity = hintAlpha;

            if (_reloadPrompt.Visibility == Visibility.Visible)
            {
                // The pulse cycles 2.2 times per second. It drives opacity from 0.6 to 1 and scale
                // from 1 to 1.05.
                double pulse = 0.5 + 0.5 * Math.Sin(_pulseT * Math.PI * 2 * 2.2);
                _reloadPrompt.Opacity = 0.6 + 0.4 * pulse;
                var scale = (ScaleTransform)_reloadPrompt.RenderTransform;
                scale.ScaleX = scale.ScaleY = 1 + 0.05 * pulse;
            }

            // Popups rise by PopupLayout.Rise over 0.9 s, stay fully opaque for 0.45 s and then
            // fade. They are removed from whichever canvas holds them.
            for (int i = _popups.Count - 1; i >= 0; i--)
            {
                var (pop, age, x, y) = _popups[i];
                age += dt;
                if (age >= 0.9)
                {
                    (pop.Parent as Panel)?.Children.Remove(pop);
                    _popups.RemoveAt(i);
                    continue;
                }
                _popups[i] = (pop, age, x, y);
                Canvas.SetTop(pop, y - PopupLayout.Rise(_hm) * Math.Min(1, age / 0.9));
                pop.Opacity = age < 0.45 ? 1 : 1 - (age - 0.45) / 0.45;
            }
        }

        /// <summary>
        /// Thousands are grouped with spaces independent of culture, for example 12345 → "12 345".
        /// </summary>
        internal static string Pts(int v) => v.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');

        /// <summary>
        /// The compact hint leaves out the headshot bonus text.
        /// </summary>
        private string DefaultHint => _hm.Compact
            ? "Shoot hostiles · spare CIV · R reload"
            : "Shoot hostiles · spare CIV · headshots +50% · R reload";

        private void Hint(string s, double seconds = 1.4)
        {
            _hintText = s;
            _hintT = seconds;
        }

        /// <summary>
        /// Callers in this class pass this only when head or moving is true. For example, head and
        /// moving with 150 points gives "HEADSHOT · MOVING  +150".
        /// </summary>
        internal static string PopupText(bool head, bool moving, int pts) =>
            (head && moving ? "HEADSHOT · MOVING" : head ? "HEADSHOT" : "MOVING") + $"  +{pts}";

        private void ShowScorePopup(Point anchor, int pts, bool head, bool moving) =>
            ShowPopupText(anchor, PopupText(head, moving, pts), head ? BAmber : BText);

        /// <summary>
        /// The popup reserves the larger of its measured and estimated size. PopupLayout.Place fits
        /// that box near the anchor inside the field, taking the HUD rectangles into account. The
        /// real popup is centred in the box and added to the canvas above the HUD when the
        /// placement overlaps it.
        /// </summary>
        private void ShowPopupText(Point anchor, string text, Brush fg)
        {
            var m = _hm;
            var label = new TextBlock
            {
                Text = text, Foreground = fg, FontFamily = Ui, FontWeight = FontWeights.Bold,
                FontSize = PopupLayout.FontSize(m), IsHitTestVisible = false,
            };
            var pop = new Border
            {
                Background = BBacking,
                CornerRadius = new CornerRadius(m.Radius * 0.8),
                Padding = new Thickness(m.Pad * 0.8, m.Pad * 0.2, m.Pad * 0.8, m.Pad * 0.3),
                Child = label,
                IsHitTestVisible = false,
            };
            pop.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double mw = pop.DesiredSize.Width, mh = pop.DesiredSize.Height;
            var (ew, eh) = PopupLayout.EstimateSize(m, text);
            double bw = Math.Max(mw, ew), bh = Math.Max(mh, eh);
            var place = PopupLayout.Place(anchor.X, anchor.Y, bw, bh, m, _field.ActualWidth, _field.ActualHeight, HudRects());
            double x = place.X + (bw - mw) / 2, y = place.Y + (bh - mh) / 2;
            Canvas.SetLeft(pop, x);
            Canvas.SetTop(pop, y);
            (place.OverHud ? _popTop : _popLayer).Children.Add(pop);
            _popups.Add((pop, 0, x, y));
        }

        private IReadOnlyList<UiRect> HudRects()
        {
            // A hidden element contributes an empty rect. Before layout, or outside the HUD, the
            // estimate is used. Otherwise the real bounds are united with the estimate.
            UiRect Of(FrameworkElement e, UiRect guess)
            {
                if (e.Visibility != Visibility.Visible) return default;
                if (e.ActualWidth <= 0 || e.ActualHeight <= 0 || !_hud.IsAncestorOf(e)) return guess;
                var r = e.TransformToAncestor(_hud).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));
                return new UiRect(r.Left, r.Top, r.Right, r.Bottom).Union(guess);
            }

            double w = _field.ActualWidth, h = _field.ActualHeight;
            var est = HudLayout.Estimate(_hm, w, h, HudWeaponNow, LevelCatalog.MaxLevel);
            var rects = new List<UiRect> { Of(_timerPill, est.Timer), Of(_rightPanel, est.Panel) };
            if (_hm.ShowControls) rects.Add(Of(_ctrlPill, est.Controls));
            return rects;
        }

        private void ClearPopups()
        {
            foreach (var (pop, _, _, _) in _popups) (pop.Parent as Panel)?.Children.Remove(pop);
            _popups.Clear();
        }

        /// <summary>
        /// Lead is "New best" when the round set one, and empty otherwise. For a new best the tail
        /// names the previous score, or says it is the first round. Otherwise the line shows the
        /// stored best or "No best yet", with a not-counted note when the round didn't count.
        /// </summary>
        internal static (string Lead, string Tail) BestLine(bool isNew, int? prev, bool counted, string diff, bool compact)
        {
            if (isNew)
            {
                string tail = prev is int p
                    ? (compact ? "  ·  was " + Pts(p) : "  ·  previous " + Pts(p))
                    : (compact ? "  ·  first round" : "  ·  first round on " + diff);
                return ("New best", tail);
            }
            string line = prev is int b ? "Best " + Pts(b) : "No best yet";
            return ("", counted ? line : line + (compact ? "  ·  not counted" : "  ·  round interrupted, not counted"));
        }

        /// <summary>
        /// Called from ShowSummary and from each summary layout, so the wording switches between
        /// compact and full as the field is resized.
        /// </summary>
        private void FillBestLine(bool compact)
        {
            if (_sumBest == null) return;
            var (lead, rest) = BestLine(_sumNew, _sumPrev, _sumCounted, _sumDiff, compact);
            _sumBest.Inlines.Clear();
            if (lead.Length > 0)
                _sumBest.Inlines.Add(new Run(lead) { Foreground = BAmber, FontWeight = FontWeights.SemiBold });
            _sumBest.Inlines.Add(new Run(rest) { Foreground = BMuted });
        }

        internal static string UnlockLine(LevelInfo l) => $"Level {l.Level} unlocked: {l.Name} · {l.WeaponName}";

        private void ShowSummary(ScoreEvent ev, bool counted, LevelInfo? unlocked = null)
        {
            // These fields are stored so FillBestLine can redraw the line on later layouts.
            // LayoutSummary runs after _sumNextLevel is set because the grid shape and Play-next
            // visibility depend on it.
            _sumNew = ev.IsPersonalBest;
            _sumPrev = ev.PreviousBest;
            _sumCounted = counted;
            _sumDiff = ev.Difficulty;
            FillBestLine(_hm.Compact);
            _sumNextLevel = unlocked?.Level;
            _sumUnlock.Text = unlocked != null ? UnlockLine(unlocked) : "";
            _sumUnlock.Visibility = unlocked != null ? Visibility.Visible : Visibility.Collapsed;
            _tPlayNext.Text = unlocked != null ? $"Play Level {unlocked.Level}" : "";
            LayoutSummary(_hm, _field?.ActualWidth ?? 1280);

            _sumTitle.Text = LevelCatalog.MaxLevel > 1
                ? $"ROUND COMPLETE  ·  L{ev.Level}  ·  {ev.Difficulty.ToUpperInvariant()}"
                : "ROUND COMPLETE  ·  " + ev.Difficulty.ToUpperInvariant();
            _sumScore.Text = Pts(ev.Score);
            // The sixth cell shows full/total bursts when any bursts were fired or the weapon
            // fires bursts, and shots fired otherwise. Accuracy 0.8 displays as "80%". Resetting
            // _summaryAge starts the 0.6 s click lock on the buttons.
            bool bursts = ev.Bursts > 0 || _session.Weapon.IsBurst;
            string[] values =
            {
                $"{ev.Accuracy * 100:0}%", ev.Hits.ToString(), ev.Headshots.ToString(), ev.CivHits.ToString(),
                ev.Streak.ToString(), bursts ? $"{ev.FullBursts}/{ev.Bursts}" : ev.ShotsFired.ToString(),
            };
            _sumCells[5].label.Text = bursts ? "Full bursts" : "Shots";
            _sumCells[5].value.Foreground = bursts ? BAmber : BText;
            for (int i = 0; i < values.Length; i++) _sumCells[i].value.Text = values[i];
            _summaryAge = 0;
            _summary.Visibility = Visibility.Visible;
        }

        private void HideSummary()
        {
            if (_summary != null) _summary.Visibility = Visibility.Collapsed;
        }

        private static void SetText(Run r, string t)
        {
            if (r.Text != t) r.Text = t;
        }

        private static void SetText(TextBlock b, string t)
        {
            if (b.Text != t) b.Text = t;
        }

        private void RebuildPips(int mag)
        {
            // Does nothing before the pip panel exists. Row count and pips per row come from
            // PipLayout. Each pip is stored with its row and column for PipLayout.Lit in
            // RefreshHud.
            if (_pips == null) return;
            _pipLayout = PipLayout.For(mag);
            _pips.Children.Clear();
            _pipCells.Clear();
            _pipRowPanels.Clear();
            for (int row = 0; row < _pipLayout.Rows; row++)
            {
                var rowPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, IsHitTestVisible = false };
                for (int col = 0; col < _pipLayout.CountInRow(row); col++)
                {
                    var pip = new Rectangle { Fill = BText };
                    _pipCells.Add((pip, row, col));
                    rowPanel.Children.Add(pip);
                }
                _pipRowPanels.Add(rowPanel);
                _pips.Children.Add(rowPanel);
            }
        }

        private void LayoutPips(HudMetrics m)
        {
            // Pip height and row gap depend on the layout and metrics. Corner radius is 30% of the
            // smaller side, and every row except the first gets the gap as its top margin.
            double ph = _pipLayout.PipH(m), gap = _pipLayout.RowGap(m);
            foreach (var (pip, _, _) in _pipCells)
            {
                pip.Width = m.PipW;
                pip.Height = ph;
                pip.Margin = new Thickness(m.PipGap * 0.5, 0, m.PipGap * 0.5, 0);
                pip.RadiusX = pip.RadiusY = Math.Min(m.PipW, ph) * 0.3;
            }
            for (int i = 0; i < _pipRowPanels.Count; i++)
                _pipRowPanels[i].Margin = new Thickness(0, i == 0 ? 0 : gap, 0, 0);
        }

        // ---------------------------------------------------------------- levels
        public LevelCatalog LevelCatalog => _levelCat ??= LevelCatalog.Load(null);
        /// <summary>
        /// Level infos reflect the current unlocked level.
        /// </summary>
        public IReadOnlyList<LevelInfo> Levels => LevelCatalog.Infos(_settings.UnlockedLevel);
        /// <summary>
        /// The stored level is clamped to 1..MaxLevel, and to 1 when the catalog has no levels.
        /// </summary>
        public int CurrentLevel => Math.Clamp(_settings.Level, 1, Math.Max(1, LevelCatalog.MaxLevel));
        public LevelInfo CurrentLevelInfo => Levels.First(l => l.Level == CurrentLevel);
        public int UnlockedLevel => _settings.UnlockedLevel;
        public WeaponDef CurrentWeapon => LevelCatalog.WeaponOf(CurrentLevel);
        public event EventHandler<LevelInfo>? LevelUnlocked;

        public bool SetLevel(int level)
        {
            // Returns false for a level that can't be played, and true without changes for the
            // current level.
            if (!LevelProgress.CanPlay(LevelCatalog, _settings.UnlockedLevel, level)) return false;
            if (level == CurrentLevel) return true;
            ApplyLevel(level);
            SettingsChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void UnlockAll()
        {
            // Raises the unlocked level to the catalog maximum. Nothing happens when that is
            // already reached.
            if (_settings.UnlockedLevel >= LevelCatalog.MaxLevel) return;
            _settings.UnlockedLevel = LevelCatalog.MaxLevel;
            RefreshLevelRows();
            RefreshHud();
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ApplyLevel(int level)
        {
            // The level is clamped to the catalog and then to the unlocked level. If it is
            // unchanged and a theme is loaded, the method stops here.
            level = Math.Clamp(LevelCatalog.ClampLevel(level), 1, Math.Max(1, _settings.UnlockedLevel));
            bool changed = level != _settings.Level;
            _settings.Level = level;
            if (!changed && _theme != null) return;

            bool wasRunning = _session.Running;
            if (wasRunning) _session.MarkAbandoned();
            ApplyWeapon();
            // When ApplyTheme made no change (returned false) and the UI exists, a round that was
            // running restarts; otherwise the session is reconfigured and the start card shows
            // unless the summary is up. When ApplyTheme did change the theme, it already restarted
            // the round or showed the card itself.
            if (!ApplyTheme(LevelCatalog.Level(level).ThemeId) && _built)
            {
                if (wasRunning) Start();
                else
                {
                    ConfigureSession();
                    if (_summary.Visibility != Visibility.Visible) ShowStartCard();
                }
            }
            RefreshLevelRows();
            RefreshHud();
        }

        private void ApplyWeapon()
        {
            var w = CurrentWeapon;
            _recoilFx.Use(w.Recoil);
            if (_flash != null) _flash.Width = _flash.Height = 22 * w.FlashScale;
            if (_pips != null && _pipLayout.Mag != w.MagSize)
            {
                RebuildPips(w.MagSize);
                LayoutPips(_hm);
            }
            // The session is reconfigured only when no round is running.
            if (!_session.Running) ConfigureSession();
        }

        private void ConfigureSession()
        {
            var level = LevelCatalog.Level(CurrentLevel);
            var d = _settings.Difficulty;
            // The session gets the difficulty, the level number, the level's modifiers for that
            // difficulty, and the level's weapon.
            _session.Configure(d, level.Level, level.ModifiersFor(d), LevelCatalog.Weapon(level.WeaponId));
        }

        // ---------------------------------------------------------------- start card
        private UIElement BuildStartCard()
        {
            // Builds one pill per catalog level. Clicking a locked pill keeps the current level
            // and shows that level's requirement in amber, naming the level. Hover brightens
            // unlocked pills other than the current one, and leaving restores the colours through
            // RefreshLevelRows.
            _scTitle = new TextBlock { Foreground = BText, FontFamily = Ui, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            _scLevels = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var level in LevelCatalog.Levels)
            {
                int n = level.Level;
                var label = new TextBlock { FontFamily = Ui, TextAlignment = TextAlignment.Center };
                var pill = new Border { Child = label, Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(1) };
                pill.MouseLeftButtonDown += (_, e) => e.Handled = true;
                pill.MouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    if (!SetLevel(n))
                    {
                        _scReq.Foreground = BAmber;
                        _scReq.Text = LevelCatalog.RequirementText(LevelCatalog.Level(n), _settings.Difficulty)
                            .Replace("to unlock", $"to unlock Level {n}");
                    }
                };
                pill.MouseEnter += (_, _) =>
                {
                    if (n != CurrentLevel && n <= _settings.UnlockedLevel) label.Foreground = BText;
                };
                pill.MouseLeave += (_, _) => RefreshLevelRows();
                _scPills.Add((pill, label, n));
                _scLevels.Children.Add(pill);
            }
            _scReq = new TextBlock { Foreground = BMuted, FontFamily = Ui, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            _scStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _overlayText.HorizontalAlignment = HorizontalAlignment.Center;
            _overlayText.VerticalAlignment = VerticalAlignment.Top;
            foreach (var el in new UIElement[] { _scTitle, _scLevels, _scReq, _overlayText })
                _scStack.Children.Add(el);
            return _scStack;
        }

        private void ShowStartCard()
        {
            if (!_built) return;
            // The level row shows only when there is more than one level.
            _scTitle.Text = CurrentLevelInfo.Title;
            _overlayText.Text = "Click to start";
            _scLevels.Visibility = LevelCatalog.MaxLevel > 1 ? Visibility.Visible : Visibility.Collapsed;
            RefreshLevelRows();
            _overlay.Visibility = Visibility.Visible;
        }

        private void ShowPauseCard() => ShowCard("Paused", "Click to resume");

        private void ShowMessageCard(string msg) => ShowCard(msg, "");

        private void ShowCard(string title, string line)
        {
            // Hides the level row and requirement, and hides the second line when it is empty.
            // RefreshLevelRows makes the line visible again.
            _scTitle.Text = title;
            _overlayText.Text = line;
            _overlayText.Visibility = line.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            _scLevels.Visibility = _scReq.Visibility = Visibility.Collapsed;
            _overlay.Visibility = Visibility.Visible;
        }

        private void RefreshLevelRows()
        {
            // Restores _overlayText visibility, which ShowCard may have hidden. Locked pills are
            // dimmed and carry their requirement as a tooltip. The requirement line is for the
            // level just above the highest unlocked one and shows only when that level exists,
            // there are several levels, the layout isn't tiny and the level row is visible.
            if (!_built || _scLevels == null) return;
            _overlayText.Visibility = Visibility.Visible;
            bool compact = _hm.Compact;
            foreach (var (pill, label, n) in _scPills)
            {
                var def = LevelCatalog.Level(n);
                string weapon = LevelCatalog.Weapon(def.WeaponId).Name;
                bool current = n == CurrentLevel;
                bool open = n <= _settings.UnlockedLevel;
                label.Text = (compact ? $"L{n} · {weapon}" : $"Level {n} · {def.Name} · {weapon}") + (open ? "" : "  ·  locked");
                label.Foreground = current ? BText : BMuted;
                pill.Background = current ? BSel : Brushes.Transparent;
                pill.BorderBrush = current ? BSel : BPipOff;
                pill.Opacity = open ? 1 : 0.55;
                pill.ToolTip = open ? null : LevelCatalog.RequirementText(def, _settings.Difficulty);
            }
            var next = LevelCatalog.Levels.FirstOrDefault(l => l.Level == _settings.UnlockedLevel + 1);
            _scReq.Foreground = BMuted;
            _scReq.Text = next == null
                ? ""
                : $"Level {next.Level}: " + LevelCatalog.RequirementText(next, _settings.Difficulty).Replace("Score", "score");
            _scReq.Visibility = next != null && LevelCatalog.MaxLevel > 1 && !_hm.Tiny && _scLevels.Visibility == Visibility.Visible
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LayoutStartCard(HudMetrics m)
        {
            // The title size is 18 × scale (14 in compact mode) with a minimum of 13; pill text is
            // 13 × scale (11 in compact mode) with a minimum of 10.5. For example, scale 0.6
            // outside compact mode gives 10.8, which is raised to 13.
            double fs = Math.Max(13, (m.Compact ? 14 : 18) * m.Scale);
            _overlayText.FontSize = _scTitle.FontSize = fs;
            _overlayText.LineHeight = _scTitle.LineHeight = fs * 1.55;
            double pf = Math.Max(10.5, (m.Compact ? 11 : 13) * m.Scale);
            foreach (var (pill, label, _) in _scPills)
            {
                label.FontSize = pf;
                pill.Padding = new Thickness(pf * 0.8, pf * 0.25, pf * 0.8, pf * 0.32);
                pill.CornerRadius = new CornerRadius(m.Radius);
                pill.Margin = new Thickness(pf * 0.3, 0, pf * 0.3, 0);
            }
            _scLevels.Margin = new Thickness(0, fs * 0.25, 0, fs * 0.2);
            _scReq.FontSize = m.Small;
            _scReq.Margin = new Thickness(0, 0, 0, fs * 0.2);
            RefreshLevelRows();
        }

        private void OnLevelButton(int n)
        {
            // A locked level shows its requirement in the hint for 2.4 s.
            if (SetLevel(n)) return;
            Hint($"Level {n} locked  ·  " + LevelCatalog.RequirementText(LevelCatalog.Level(n), _settings.Difficulty).Replace("Score", "score"), 2.4);
        }

        // ---------------------------------------------------------------- palette
        internal static readonly Color CText = Color.FromRgb(236, 234, 228);
        internal static readonly Color CMuted = Color.FromRgb(166, 169, 163);
        internal static readonly Color CAmber = Color.FromRgb(232, 163, 58);
        internal static readonly Color CRed = Color.FromRgb(229, 72, 59);
        internal static readonly Color CBlue = Color.FromRgb(90, 169, 230);
        internal static readonly Color CBacking = Color.FromArgb(140, 0, 0, 0);
        internal static readonly Color CPipOff = Color.FromArgb(64, 255, 255, 255);
        internal static readonly Color CCard = Color.FromArgb(240, 21, 23, 26);
        internal static readonly Color CCardLine = Color.FromRgb(52, 56, 60);
        internal static readonly Color CSel = Color.FromArgb(85, 255, 255, 255);
        internal static readonly Color CPanel = Color.FromArgb(204, 0, 0, 0);
        internal static readonly Color CPanelLine = Color.FromArgb(46, 255, 255, 255);

        /// <summary>
        /// Brushes are built once from the palette colours and frozen so every element can share
        /// them.
        /// </summary>
        private static readonly Brush BText = Frozen(new SolidColorBrush(CText));
        private static readonly Brush BMuted = Frozen(new SolidColorBrush(CMuted));
        private static readonly Brush BAmber = Frozen(new SolidColorBrush(CAmber));
        private static readonly Brush BRed = Frozen(new SolidColorBrush(CRed));
        private static readonly Brush BBlue = Frozen(new SolidColorBrush(CBlue));
        private static readonly Brush BBacking = Frozen(new SolidColorBrush(CBacking));
        private static readonly Brush BPanel = Frozen(new SolidColorBrush(CPanel));
        private static readonly Brush BPanelLine = Frozen(new SolidColorBrush(CPanelLine));
        private static readonly Brush BPipOff = Frozen(new SolidColorBrush(CPipOff));
        private static readonly Brush BSel = Frozen(new SolidColorBrush(CSel));

        private static readonly FontFamily Mono = new("Consolas");
        private static readonly FontFamily Ui = new("Segoe UI");

        /// <summary>
        /// Builds a muted label followed by a SemiBold monospace value run. The run is returned so
        /// RefreshHud can update the count.
        /// </summary>
        internal static TextBlock Counter(string label, Brush valueBrush, out Run value)
        {
            var tb = Txt(BMuted);
            tb.Inlines.Add(new Run(label + "  "));
            value = new Run("0") { Foreground = valueBrush, FontWeight = FontWeights.SemiBold, FontFamily = Mono };
            tb.Inlines.Add(value);
            return tb;
        }
    }
}
