/*
 * Runs the screensaver on SDL3. It initializes video, then creates one window and renderer per
 * target: an existing X11 window, a single resizable window, or a hidden borderless full-screen
 * window per display. It then loops until an exit reason is set. Each pass drains events, which
 * only set shared flags (_exit, _rebuildAll, per-screen CheckSize/NeedPresent, the focus-loss
 * time), then waits for the frame clock and calls Frame for every screen. Frame configures the art
 * surface on demand, ticks the scene and uploads only the changed rectangles into a streaming
 * texture before presenting it upscaled. Dispose frees the screens before SDL_Quit.
 */
using System.Runtime.InteropServices;
using PixelPfusch.Host;
using PixelPfusch.Rendering;
using SDL;
using static SDL.SDL3;

namespace PixelPfusch.Saver;

/// <summary>
/// Bildschirmschoner (macOS/Linux): je Monitor ein randloses Vollbildfenster (immer oben), die
/// Kleinkunst per ARGB-Streaming-Textur ganzzahlig hochskaliert (<see cref="ArtCompositor"/>);
/// je Bildschirm eine eigene <see cref="SaverSite"/>.
/// </summary>
internal sealed class SdlSaver : IDisposable
{
    /// <summary>Mausbewegung (Distanzsumme), ab der der Schoner endet.</summary>
    private const double MoveThreshold = 10;

    /// <summary>Nach dem Start werden Eingaben ignoriert (Nachdruck, der den Schoner sofort beendet).</summary>
    private const double InputGraceSeconds = 0.6;

    /// <summary>Verzögerung, bevor ein Fokusverlust als „Bedienoberfläche übernommen“ gilt.</summary>
    private const double FocusLossDelay = 0.3;

    /// <summary>Bildtakt ≈ 30 FPS – flüssig, aber sparsam (4K-Streaming-Upload je Schirm).</summary>
    private const double FrameSeconds = 1.0 / 30.0;

    private readonly SaverOptions _options;
    private readonly ScreensaverSettings _settings;
    private readonly SkyClock _sky;
    /// <summary>
    /// SkyClock.VisitorRateOverride takes precedence over the configured rate and is resolved once
    /// for all screens.
    /// </summary>
    private readonly double _visitorRate;
    private readonly List<Screen> _screens = [];
    /// <summary>
    /// Full-screen screens derive their own seeds from this; embedded and windowed screens use it
    /// as is.
    /// </summary>
    private readonly int _baseSeed;

    /// <summary>
    /// Set only through Exit, which keeps the first reason.
    /// </summary>
    private bool _exit;
    private string _exitReason = "";
    /// <summary>
    /// Set by display events in PumpEvents and consumed at the top of the loop in Run, so a burst
    /// of display events leads to a single rebuild.
    /// </summary>
    private bool _rebuildAll;
    /// <summary>
    /// Read by Add when each renderer is created; only BuildFullScreen changes it, so the other
    /// modes keep VSync on.
    /// </summary>
    private bool _vsync = true;
    /// <summary>
    /// _sdlUp stops Dispose from calling SDL_Quit after a failed Init; _cursorHidden makes sure the
    /// cursor is shown again only if it was hidden.
    /// </summary>
    private bool _sdlUp, _cursorHidden;
    /// <summary>
    /// Signed sum of relative mouse motion since the grace period ended; it is compared as a vector
    /// length, so motion back and forth partly cancels out.
    /// </summary>
    private double _moveX, _moveY;
    /// <summary>
    /// A value of -1 means no focus loss is pending.
    /// </summary>
    private double _focusLostAt = -1;

    public SdlSaver(SaverOptions options, ScreensaverSettings settings)
    {
        _options = options;
        _settings = settings;
        _sky = new SkyClock(realSky: settings.RealSky);
        _visitorRate = SkyClock.VisitorRateOverride ?? settings.VisitorRate;
        // A seed of 0 means pick one from the tick count; masking clears the sign bit and OR 1
        // sets the low bit, so the result is always positive and never 0.
        _baseSeed = settings.Seed != 0 ? settings.Seed : (Environment.TickCount & int.MaxValue) | 1;
    }

    /// <summary>
    /// True only for full-screen mode; all input-driven exits and display rebuilds depend on it.
    /// </summary>
    private bool FullScreen => _options.Mode == SaverMode.FullScreen;

    public unsafe int Run()
    {
        // Init must come first, because the SDL hints it sets only take effect before SDL_Init and
        // windows need the video subsystem.
        Init();
        BuildScreens();
        if (FullScreen)
        {
            // The cursor is hidden only in full screen; Dispose shows it again.
            SDL_HideCursor();
            _cursorHidden = true;
        }
        AppLog.Info($"screensaver {_options.Mode} started: driver={SDL_GetCurrentVideoDriver()} "
            + $"screens={_screens.Count} seed={_baseSeed} workers={_settings.WorkerCount} speed={_settings.Speed} "
            + $"allMonitors={_settings.AllMonitors} midRound={_settings.StartMidRound} visitors={_visitorRate} "
            + $"realSky={_settings.RealSky} zone={_sky.ZoneId} location={_sky.Location.Latitude:0.0},{_sky.Location.Longitude:0.0}");

        // Both start at the current time, so the first pass renders immediately.
        double lastTime = _sky.Elapsed, nextFrame = lastTime;
        while (!_exit)
        {
            PumpEvents();
            // Leaving right after the event pump means no further frame is drawn once an exit is
            // requested.
            if (_exit) break;
            if (_rebuildAll) Rebuild();

            double now = _sky.Elapsed;
            // A focus loss is judged only after FocusLossDelay: lost at 5.0 s, it is checked on
            // the first pass after 5.3 s, and if any window has regained keyboard focus by then
            // the timestamp is simply cleared.
            if (_focusLostAt >= 0 && now - _focusLostAt > FocusLossDelay)
            {
                _focusLostAt = -1;
                // Kein Fenster mehr im Tastaturfokus: Schoner beenden statt überdecken.
                if (SDL_GetKeyboardFocus() == null) { Exit("deactivated"); break; }
            }

            if (now < nextFrame)
            {
                // The sleep never exceeds one frame period, and the loop returns to PumpEvents
                // after it, so input is still handled while waiting.
                SDL_DelayNS((ulong)(Math.Min(nextFrame - now, FrameSeconds) * 1e9));
                continue;
            }
            // The schedule advances one period but is never allowed to fall more than one period
            // behind now: with nextFrame 1.0 and now 2.0 after a stall, it becomes max(1.033,
            // 1.967) = 1.967, so only a frame or two follow back to back instead of thirty
            // catch-up frames.
            nextFrame = Math.Max(nextFrame + FrameSeconds, now - FrameSeconds);
            // The step is capped at 0.25 s, so a 2 s stall advances the scene by only 0.25 s.
            double dt = Math.Min(now - lastTime, 0.25);
            lastTime = now;
            var skyNow = _sky.Now;
            // The screenshot is taken only from the first screen, once ScreenshotAfter has passed;
            // Exit is called after all screens have drawn this frame, and the loop ends on its
            // next check.
            bool takeShot = _options.Screenshot is not null && now >= _options.ScreenshotAfter;
            foreach (var s in _screens)
                Frame(s, dt, skyNow, takeShot && s == _screens[0] ? _options.Screenshot : null);
            if (takeShot) Exit("screenshot");
        }
        AppLog.Info("screensaver exit: " + _exitReason);
        return 0;
    }

    private void Init()
    {
        SDL_SetHint(SDL_HINT_APP_NAME, "PixelPfusch");
        SDL_SetHint(SDL_HINT_VIDEO_MAC_FULLSCREEN_SPACES, "0"); // eigener randloser Vollbildschirm je Monitor
        SDL_SetHint(SDL_HINT_VIDEO_ALLOW_SCREENSAVER, "1");
        // An embedded target is an X11 window id, so the x11 driver is forced for SDL to be able
        // to adopt it.
        if (_options.Mode == SaverMode.Embedded)
        {
            SDL_SetHint(SDL_HINT_VIDEO_DRIVER, "x11");
            SDL_SetHint(SDL_HINT_VIDEO_X11_EXTERNAL_WINDOW_INPUT, "0"); // unsere Maus/Tastatur bleiben unsere
        }
        if (!SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO))
            throw new InvalidOperationException("SDL_Init: " + SDL_GetError());
        // Set only after SDL_Init succeeds, so Dispose never calls SDL_Quit without a successful
        // Init.
        _sdlUp = true;
    }

    private unsafe void BuildScreens()
    {
        switch (_options.Mode)
        {
            case SaverMode.Embedded:
                // A window id of 0 falls back to the X11 root window; RootWindow also returns 0 on
                // failure, and that case is rejected on the next line.
                var xid = _options.WindowId != 0 ? _options.WindowId : X11.RootWindow();
                if (xid == 0) throw new InvalidOperationException("kein X11-Fenster zum Zeichnen (DISPLAY gesetzt?)");
                var props = SDL_CreateProperties();
                // SDL wraps the existing X11 window instead of creating a new one.
                SDL_SetNumberProperty(props, SDL_PROP_WINDOW_CREATE_X11_WINDOW_NUMBER, (long)xid);
                var ext = SDL_CreateWindowWithProperties(props);
                // The property set is freed right after creation, whether or not creation
                // succeeded.
                SDL_DestroyProperties(props);
                if (ext == null) throw new InvalidOperationException($"X11-Fenster 0x{xid:x}: {SDL_GetError()}");
                Add(ext, $"x11:0x{xid:x}", primary: true, _baseSeed);
                break;

            case SaverMode.Windowed:
                var win = SDL_CreateWindow("PixelPfusch", 1280, 720, SDL_WindowFlags.SDL_WINDOW_RESIZABLE | SDL_WindowFlags.SDL_WINDOW_HIGH_PIXEL_DENSITY);
                if (win == null) throw new InvalidOperationException("SDL_CreateWindow: " + SDL_GetError());
                Add(win, "window", primary: true, _baseSeed);
                break;

            default:
                BuildFullScreen();
                break;
        }
    }

    private unsafe void BuildFullScreen()
    {
        var primaryDisplay = SDL_GetPrimaryDisplay();
        using var displays = SDL_GetDisplays();
        if (displays is null || displays.Count == 0)
            throw new InvalidOperationException("keine Bildschirme: " + SDL_GetError());
        // Must be set before Add creates the renderers, because Add reads it; on each rebuild it
        // is recomputed from the current display count.
        _vsync = displays.Count == 1; // mit mehreren Schirmen würde VSync je Schirm die Bildrate drosseln
        for (int i = 0; i < displays.Count; i++)
        {
            var display = displays[i];
            SDL_Rect b;
            // A display whose bounds can't be read is skipped, but i still advances, so seeds stay
            // tied to the display's position in the list.
            if (!SDL_GetDisplayBounds(display, &b)) continue;
            var props = SDL_CreateProperties();
            SDL_SetStringProperty(props, SDL_PROP_WINDOW_CREATE_TITLE_STRING, "PixelPfusch");
            SDL_SetNumberProperty(props, SDL_PROP_WINDOW_CREATE_X_NUMBER, b.x);
            SDL_SetNumberProperty(props, SDL_PROP_WINDOW_CREATE_Y_NUMBER, b.y);
            SDL_SetNumberProperty(props, SDL_PROP_WINDOW_CREATE_WIDTH_NUMBER, b.w);
            SDL_SetNumberProperty(props, SDL_PROP_WINDOW_CREATE_HEIGHT_NUMBER, b.h);
            SDL_SetBooleanProperty(props, SDL_PROP_WINDOW_CREATE_BORDERLESS_BOOLEAN, true);
            SDL_SetBooleanProperty(props, SDL_PROP_WINDOW_CREATE_FULLSCREEN_BOOLEAN, true);
            SDL_SetBooleanProperty(props, SDL_PROP_WINDOW_CREATE_HIGH_PIXEL_DENSITY_BOOLEAN, true);
            SDL_SetBooleanProperty(props, SDL_PROP_WINDOW_CREATE_ALWAYS_ON_TOP_BOOLEAN, true);
            // Windows are created hidden and shown only after all of them exist.
            SDL_SetBooleanProperty(props, SDL_PROP_WINDOW_CREATE_HIDDEN_BOOLEAN, true);
            var win = SDL_CreateWindowWithProperties(props);
            SDL_DestroyProperties(props);
            // A failed window only logs and skips that display; the method throws only when no
            // window at all could be created.
            if (win == null) { AppLog.Info($"screensaver: window on display {(uint)display} failed: {SDL_GetError()}"); continue; }
            string name = SDL_GetDisplayName(display) ?? $"display {(uint)display}";
            // Seed per display is base + i * 7919; for example, with base 1001 the display at
            // index 2 gets 16839.
            Add(win, name, primary: display == primaryDisplay, _baseSeed + i * 7919);
            AppLog.Info($"screensaver screen {name} bounds={b.x},{b.y} {b.w}x{b.h} contentScale={SDL_GetDisplayContentScale(display):0.##} primary={display == primaryDisplay}");
        }
        if (_screens.Count == 0)
            throw new InvalidOperationException("kein Vollbildfenster: " + SDL_GetError());
        // OrderBy puts false before true, so the primary screen is shown and raised last and ends
        // up above the others.
        foreach (var s in _screens.OrderBy(s => s.Primary))
        {
            SDL_ShowWindow(s.Window);
            SDL_RaiseWindow(s.Window);
        }
    }

    private unsafe void Add(SDL_Window* window, string name, bool primary, int seed)
    {
        // On failure the window is destroyed here, because it has not been added to _screens yet
        // and DisposeScreens would never reach it.
        var r = SDL_CreateRenderer(window, (byte*)null);
        if (r == null)
        {
            SDL_DestroyWindow(window);
            throw new InvalidOperationException("SDL_CreateRenderer (" + name + "): " + SDL_GetError());
        }
        SDL_SetRenderVSync(r, _vsync ? 1 : 0);
        AppLog.Info("screensaver " + name + ": renderer " + SDL_GetRendererName(r));
        // The SDL window id is stored so that window events can be matched to this screen through
        // Find.
        _screens.Add(new Screen { Window = window, Renderer = r, Id = SDL_GetWindowID(window), Name = name, Primary = primary, Seed = seed });
    }

    /// <summary>
    /// (Neu-)Konfiguration der Kleinkunstfläche: Pixel-Skala aus der Anzeigeskalierung, neue Szene
    /// nur bei geänderter Kunstgröße oder Skala.
    /// </summary>
    private unsafe void Configure(Screen s)
    {
        // Cleared up front; if the size query below fails or returns zero, nothing retries until
        // another size event sets the flag again.
        s.CheckSize = false;
        int w, h;
        if (!SDL_GetWindowSizeInPixels(s.Window, &w, &h) || w <= 0 || h <= 0) return;
        // An unchanged pixel size with an existing scene needs no work.
        if (w == s.PixelW && h == s.PixelH && s.Site is not null) return;
        s.PixelW = w;
        s.PixelH = h;
        float dispScale = SDL_GetWindowDisplayScale(s.Window);
        // A non-positive display scale is treated as 1.
        if (dispScale <= 0) dispScale = 1;
        // Windows narrower than 640 px use the rounded display scale instead of PixelScale.Auto
        // and at most 3 workers.
        bool lowRes = w < 640;
        // An explicit PixelScale setting always wins; otherwise a 480 px wide window at display
        // scale 2.0 gets scale 2.
        int scale = _settings.PixelScale > 0 ? _settings.PixelScale
            : lowRes ? Math.Max(1, (int)Math.Round(dispScale))
            : PixelScale.Auto(dispScale);
        int workers = lowRes ? Math.Min(_settings.WorkerCount, 3) : _settings.WorkerCount;
        var (artW, artH) = PixelScale.ArtSize(w, h, scale);
        (s.Ox, s.Oy) = PixelScale.CropOffset(artW, artH, scale, w, h);
        // Any real size change forces a present, even if the scene is kept below.
        s.NeedPresent = true;
        // With the same art size and scale the running scene continues; only the pixel size and
        // crop offsets were updated.
        if (s.Site is not null && s.Site.ArtWidth == artW && s.Site.ArtHeight == artH && s.Scale == scale) return;
        s.Scale = scale;
        // In full screen without AllMonitors, only the primary screen's site is active; every
        // other screen gets an inactive site.
        bool active = !FullScreen || _settings.AllMonitors || s.Primary;
        s.Site = new SaverSite(s.Name, artW, artH, workers, s.Seed, active, _settings, _visitorRate, _sky);
        s.Compositor = new ArtCompositor(artW, artH);
        // The old texture has a different size and is freed before the new one is created.
        if (s.Texture != null) SDL_DestroyTexture(s.Texture);
        s.Texture = SDL_CreateTexture(s.Renderer, SDL_PixelFormat.SDL_PIXELFORMAT_ARGB8888, SDL_TextureAccess.SDL_TEXTUREACCESS_STREAMING, artW, artH);
        if (s.Texture == null)
            throw new InvalidOperationException($"SDL_CreateTexture {artW}x{artH}: " + SDL_GetError());
        SDL_SetTextureScaleMode(s.Texture, SDL_ScaleMode.SDL_SCALEMODE_NEAREST); // ganzzahlig hochskaliert, scharfe Pixel
        AppLog.Info($"screensaver {s.Name}: {w}x{h} px, displayScale={dispScale:0.##} scale={scale} art={artW}x{artH} active={active}");
    }

    private void Rebuild()
    {
        // Everything is torn down and rebuilt, so every scene starts over; the old windows'
        // destroy events are then ignored by PumpEvents because their ids are no longer in
        // _screens.
        _rebuildAll = false;
        AppLog.Info("screensaver: displays changed, rebuilding screens");
        DisposeScreens();
        BuildScreens();
    }

    private unsafe void Frame(Screen s, double dt, DateTimeOffset skyNow, string? screenshot = null)
    {
        // Configuration runs on the first frame (CheckSize starts true) and after any size or
        // scale event.
        if (s.CheckSize) Configure(s);
        var site = s.Site;
        var comp = s.Compositor;
        // A screen whose configuration failed or is pending is skipped this frame.
        if (site is null || comp is null || s.Texture == null) return;

        site.Tick(dt, skyNow, _settings.RealSky);
        // Compose returns the changed rectangles of the art buffer; only those are uploaded.
        var dirty = comp.Compose(site.Backdrop, site.Frame);
        if (dirty.Count > 0)
        {
            // The pixel array is pinned so the pointer stays valid across all uploads.
            fixed (uint* pixels = comp.Pixels)
                foreach (var r in dirty)
                {
                    var rect = new SDL_Rect { x = r.X, y = r.Y, w = r.W, h = r.H };
                    // The source points at the rectangle's top-left pixel, and the pitch is one
                    // full art row in bytes; for a width of 480 and a rectangle at (10,5), that is
                    // offset 5*480+10 = 2410 pixels and pitch 1920.
                    SDL_UpdateTexture(s.Texture, &rect, (nint)(pixels + r.Y * comp.Width + r.X), comp.Width * 4);
                }
        }

        // With no changed pixels, no pending expose or resize and no screenshot, the present is
        // skipped entirely.
        if (dirty.Count == 0 && !s.NeedPresent && screenshot is null) return;
        s.NeedPresent = false;
        // Clearing to black covers any window area the scaled art doesn't reach.
        SDL_SetRenderDrawColor(s.Renderer, 0, 0, 0, 255);
        SDL_RenderClear(s.Renderer);
        // The art is scaled by the integer factor, for example 480x270 at scale 4 becomes
        // 1920x1080, and placed at the negative crop offset.
        var art = new SDL_FRect { x = -s.Ox, y = -s.Oy, w = comp.Width * s.Scale, h = comp.Height * s.Scale };
        SDL_RenderTexture(s.Renderer, s.Texture, null, &art);
        // The screenshot is read before the present, while the drawn frame is still the render
        // target.
        if (screenshot is not null) SaveScreenshot(s, screenshot);
        SDL_RenderPresent(s.Renderer);
    }

    /// <summary>Prüfwerkzeug: den gerenderten Schirm als PNG speichern (siehe <c>--screenshot</c>).</summary>
    private static unsafe void SaveScreenshot(Screen s, string file)
    {
        var read = SDL_RenderReadPixels(s.Renderer, null);
        if (read == null) { AppLog.Info("screenshot failed: " + SDL_GetError()); return; }
        // Converting to ARGB8888 makes each pixel one packed uint, as the copy below expects.
        var surf = SDL_ConvertSurface(read, SDL_PixelFormat.SDL_PIXELFORMAT_ARGB8888);
        SDL_DestroySurface(read);
        if (surf == null) { AppLog.Info("screenshot convert failed: " + SDL_GetError()); return; }
        int w = surf->w, h = surf->h, pitch = surf->pitch;
        var px = new uint[w * h];
        var src = (byte*)surf->pixels;
        for (int y = 0; y < h; y++)
        {
            // Each row starts at its pitch, which may be larger than w * 4, so rows are addressed
            // by pitch rather than by width.
            var row = (uint*)(src + (long)y * pitch);
            for (int x = 0; x < w; x++) px[y * w + x] = row[x] | 0xff000000u; // Little Endian: A R G B -> opak
        }
        SDL_DestroySurface(surf);
        PngWriter.Write(file, px, w, h, 1);
        AppLog.Info($"screenshot {w}x{h} saved to {file}");
        Console.WriteLine($"screenshot {w}x{h} -> {file}");
    }

    private unsafe void PumpEvents()
    {
        SDL_Event e;
        while (SDL_PollEvent(&e))
        {
            // Grace is measured against _sky.Elapsed and checked per event; during it, clicks,
            // focus loss and display changes are ignored in full screen.
            bool grace = _sky.Elapsed < InputGraceSeconds;
            switch (e.Type)
            {
                case SDL_EventType.SDL_EVENT_QUIT:
                    // Returning leaves any further queued events for the next pump.
                    Exit("quit");
                    return;

                case SDL_EventType.SDL_EVENT_WINDOW_CLOSE_REQUESTED:
                case SDL_EventType.SDL_EVENT_WINDOW_DESTROYED:
                    // Windows that Rebuild has already destroyed are no longer ours and end nothing.
                    if (Find(e.window.windowID) is null) break;
                    Exit("window closed");
                    return;

                case SDL_EventType.SDL_EVENT_WINDOW_EXPOSED:
                    // An exposed window gets a full redraw on its next frame.
                    if (Find(e.window.windowID) is { } exposed) exposed.NeedPresent = true;
                    break;

                case SDL_EventType.SDL_EVENT_WINDOW_RESIZED:
                case SDL_EventType.SDL_EVENT_WINDOW_PIXEL_SIZE_CHANGED:
                case SDL_EventType.SDL_EVENT_WINDOW_DISPLAY_SCALE_CHANGED:
                    // The resize is only flagged; Configure runs at the start of the next Frame
                    // for that screen.
                    if (Find(e.window.windowID) is { } resized) resized.CheckSize = true;
                    break;

                case SDL_EventType.SDL_EVENT_DISPLAY_ADDED:
                case SDL_EventType.SDL_EVENT_DISPLAY_REMOVED:
                case SDL_EventType.SDL_EVENT_DISPLAY_MOVED:
                case SDL_EventType.SDL_EVENT_DISPLAY_CURRENT_MODE_CHANGED:
                    // Only full screen rebuilds on display changes, and none during grace.
                    if (FullScreen && !grace) _rebuildAll = true; // zeitverzögert, siehe Run()
                    break;

                case SDL_EventType.SDL_EVENT_KEY_DOWN:
                    // In full screen any key exits, even during grace; windowed mode exits only on
                    // Escape or Q, and embedded mode ignores keys.
                    if (FullScreen) { Exit("key"); return; }
                    var key = e.key.key;
                    if (_options.Mode == SaverMode.Windowed && key is SDL.SDL_Keycode.SDLK_ESCAPE or SDL.SDL_Keycode.SDLK_Q)
                    {
                        Exit("key");
                        return;
                    }
                    break;

                case SDL_EventType.SDL_EVENT_MOUSE_BUTTON_DOWN:
                case SDL_EventType.SDL_EVENT_MOUSE_WHEEL:
                case SDL_EventType.SDL_EVENT_FINGER_DOWN:
                case SDL_EventType.SDL_EVENT_PEN_DOWN:
                    // The exit reason is the event type's name.
                    if (FullScreen && !grace) { Exit(e.Type.ToString()); return; }
                    break;

                case SDL_EventType.SDL_EVENT_MOUSE_MOTION:
                    if (FullScreen)
                    {
                        if (grace)
                        {
                            // Motion during grace is discarded and the sum reset, so only movement
                            // after grace counts.
                            _moveX = _moveY = 0;
                        }
                        else
                        {
                            _moveX += e.motion.xrel;
                            _moveY += e.motion.yrel;
                            // The squared length is compared to avoid a square root: a dx of 6
                            // then a dy of 9 give 36 + 81 = 117 > 100, which exits.
                            if (_moveX * _moveX + _moveY * _moveY > MoveThreshold * MoveThreshold)
                            {
                                Exit("mouse moved");
                                return;
                            }
                        }
                    }
                    break;

                case SDL_EventType.SDL_EVENT_WINDOW_FOCUS_LOST:
                    // This only records the time; Run decides after FocusLossDelay whether the
                    // saver really lost focus.
                    if (FullScreen && !grace) _focusLostAt = _sky.Elapsed;
                    break;
            }
        }
    }

    private Screen? Find(SDL_WindowID id) => _screens.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Only the first call counts; later reasons are dropped.
    /// </summary>
    private void Exit(string reason)
    {
        if (_exit) return;
        _exit = true;
        _exitReason = reason;
    }

    /// <summary>
    /// Freed in dependency order, texture, then renderer, then window, and the list is cleared so
    /// Find no longer matches the old ids.
    /// </summary>
    private unsafe void DisposeScreens()
    {
        foreach (var s in _screens)
        {
            if (s.Texture != null) SDL_DestroyTexture(s.Texture);
            if (s.Renderer != null) SDL_DestroyRenderer(s.Renderer);
            if (s.Window != null) SDL_DestroyWindow(s.Window);
        }
        _screens.Clear();
    }

    public void Dispose()
    {
        DisposeScreens();
        if (!_sdlUp) return;
        // The cursor is shown again before SDL shuts down; clearing _sdlUp makes a second Dispose
        // skip SDL.
        if (_cursorHidden) SDL_ShowCursor();
        SDL_Quit();
        _sdlUp = false;
    }

    /// <summary>
    /// Per-window state; the three SDL pointers are owned here and freed by DisposeScreens.
    /// </summary>
    private sealed class Screen
    {
        public unsafe SDL_Window* Window;
        public unsafe SDL_Renderer* Renderer;
        public unsafe SDL_Texture* Texture; // Kleinkunst (von der CPU geschrieben)
        public SDL_WindowID Id;
        public required string Name;
        public bool Primary;
        public int Seed;
        /// <summary>
        /// PixelW/PixelH are the last configured window size in pixels, Scale the integer upscale
        /// factor, and Ox/Oy the crop offsets in window pixels.
        /// </summary>
        public int PixelW, PixelH, Scale, Ox, Oy;
        public SaverSite? Site; // eine Szene je Bildschirm
        public ArtCompositor? Compositor;
        /// <summary>
        /// Both start true, so the first Frame configures the screen and presents it.
        /// </summary>
        public bool NeedPresent = true, CheckSize = true;
    }
}

/// <summary>X11-Wurzelfenster (nur Linux/FreeBSD) – Fallback für SDL, wenn <c>XSCREENSAVER_WINDOW</c> fehlt.</summary>
internal static class X11
{
    private const string Lib = "libX11.so.6";

    [DllImport(Lib)] private static extern nint XOpenDisplay(nint name);
    [DllImport(Lib)] private static extern nuint XDefaultRootWindow(nint display);
    [DllImport(Lib)] private static extern int XCloseDisplay(nint display);

    /// <summary>
    /// Returns 0 off Linux and FreeBSD, without a display, or when libX11 or its entry points can't
    /// be loaded; BuildScreens treats 0 as an error.
    /// </summary>
    public static ulong RootWindow()
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsFreeBSD()) return 0;
        try
        {
            nint d = XOpenDisplay(nint.Zero);
            if (d == nint.Zero) return 0;
            ulong root = XDefaultRootWindow(d);
            // The display connection is closed right after reading the id, and the bare id is what
            // SDL is given.
            XCloseDisplay(d);
            return root;
        }
        catch (DllNotFoundException) { return 0; }
        catch (EntryPointNotFoundException) { return 0; }
    }
}
