/*
 * Drives the launcher's main window: it shows what the Engine reports and turns button clicks and
 * keys into Engine calls. Engine events are posted to the UI thread, where Draw rebuilds every
 * caption, button and visibility from Engine state. A 120 ms timer moves the progress bar, calls
 * Watch while the game runs and re-checks the server from time to time. Settings, report, sign-in
 * and remove cards share one shade, and Open makes at most one of them visible. Config is loaded
 * once into _config and saved whenever auto-update or language changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Miralor.Files;

namespace Miralor.Launcher;

public sealed partial class MainWindow : Window
{
    readonly Engine _engine;
    readonly DispatcherTimer _tick;
    /// <summary>
    /// Loaded once here, before the constructor body runs, because the constructor reads Language
    /// from it and hands it to the Engine.
    /// </summary>
    Config _config = Config.Load();
    /// <summary>
    /// Starts at now, so the first timed server check waits a full interval; the first check at
    /// startup comes from the Opened handler instead.
    /// </summary>
    DateTime _asked = DateTime.UtcNow;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first Tick in the Plays phase calls Watch at once.
    /// </summary>
    DateTime _watched;
    /// <summary>
    /// Set while a report is being built and sent, so a second click or call returns at once.
    /// </summary>
    bool _sends;
    /// <summary>
    /// Key of the release notes now shown. "-" never matches a key built in ShowNews, so the next
    /// Draw rebuilds the list; Words resets it for that reason after a language change.
    /// </summary>
    string _notes = "-";

    public MainWindow()
    {
        InitializeComponent();
        // An empty Language leaves Localizer.Ru as it is; any stored value other than "ru" selects
        // English.
        if (_config.Language.Length > 0)
            Localizer.Ru = _config.Language == "ru";
        _engine = new Engine(_config, ServerInfo.Built());
        // Draw and Close touch controls, so they are posted to the UI thread whatever thread
        // raises these events.
        _engine.Changed += () => Dispatcher.UIThread.Post(Draw);
        _engine.Done    += () => Dispatcher.UIThread.Post(Close);
        // Raised from the pipe's pool thread to bring this window back to the front, for example
        // when it was minimised while playing, so it is posted to the UI thread too.
        Program.Called  += () => Dispatcher.UIThread.Post(() =>
        {
            WindowState = WindowState.Normal;
            Activate();
        });

        Go.Click        += (_, _) => Next();
        Second.Click    += (_, _) => Side();
        FolderPick.Click+= async (_, _) => await Pick();
        Settings.Click  += (_, _) => Open(SettingsCard);
        Who.Click       += (_, _) =>
        {
            // The same button signs out when signed in and opens the sign-in card otherwise. Draw
            // runs after Leave finishes, posted back to the UI thread.
            if (_engine.Account.In)
                _engine.Account.Leave().ContinueWith(_ => Dispatcher.UIThread.Post(Draw));
            else
                Open(SignCard);
        };
        ReportLink.Click+= (_, _) => Open(ReportCard);
        SiteLink.Click  += (_, _) => Here.Open(_engine.Site);

        SetAuto.IsCheckedChanged += (_, _) =>
        {
            _config.Auto = SetAuto.IsChecked == true;
            _config.Save();
        };
        // The card is closed before the deep check starts, so the progress bar under it can be
        // seen.
        SetCheck.Click    += (_, _) => { Open(null); _engine.Install(true); };
        SetFolder.Click   += (_, _) => Here.Open(_engine.Folder);
        SetLanguage.Click += (_, _) =>
        {
            // Flips between the two languages, stores the choice, and redraws both the fixed
            // captions (Words) and the state texts (Draw).
            Localizer.Ru = !Localizer.Ru;
            _config.Language = Localizer.Ru ? "ru" : "en";
            _config.Save();
            Words();
            Draw();
        };
        SetRemove.Click   += (_, _) => Open(RemoveCard);
        SetClose.Click    += (_, _) => Open(null);

        RepClose.Click    += (_, _) => Open(null);
        RepSend.Click     += async (_, _) => await SendReport();
        SignClose.Click   += (_, _) => Open(null);
        SignNew.Click     += (_, _) => Here.Open(_engine.Site + "/sign-up");
        SignGo.Click      += async (_, _) => await SignIn();
        RemClose.Click    += (_, _) =>
        {
            Open(null);
            // When the window was opened by the uninstaller, cancelling the question also ends the
            // launcher.
            if (Here.Has("--uninstall"))
                Close();
        };
        RemGo.Click       += (_, _) => Remove();

        // Words must run before Draw, because Draw leaves the captions it sets untouched.
        Words();
        Draw();

        // One timer serves the progress bar, the game watch and the periodic server check; each
        // Tick decides which of them are due.
        _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Normal,
            (_, _) => Tick());
        _tick.Start();

        Opened += (_, _) =>
        {
            // Started by its own uninstaller: straight to the question.
            if (Here.Has("--uninstall"))
            {
                Open(RemoveCard);
                return;
            }
            // false here, against true in Tick; what the flag changes is up to Engine.Check.
            _engine.Check(false);
        };
        // Stops Engine work on any close, including the Close posted from the Engine's Done event.
        Closing += (_, _) => _engine.Stop();
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled)
            return;
        // Tests run in this order: Escape closes any open card; Enter submits only while the
        // sign-in card shows; Enter on the main screen acts only when no card is open and the main
        // button is shown and enabled.
        if (e.Key == Avalonia.Input.Key.Escape && Shade.IsVisible)
        {
            Open(null);
        }
        else if (e.Key == Avalonia.Input.Key.Enter && SignCard.IsEffectivelyVisible)
        {
            // SignIn checks SignGo.IsEnabled itself, so pressing Enter again while a sign-in is in
            // progress does nothing.
            _ = SignIn();
        }
        else if (e.Key == Avalonia.Input.Key.Enter && !Shade.IsVisible && Go.IsEffectivelyVisible && Go.IsEnabled)
        {
            Next();
        }
    }

    /// <summary>
    /// Passing null hides the shade and every card. Any card passed in is shown alone, and its
    /// fields are reset from current state each time it opens.
    /// </summary>
    void Open(Control card)
    {
        Shade.IsVisible = card != null;
        foreach (var c in new Control[]{ SettingsCard, ReportCard, SignCard, RemoveCard })
            c.IsVisible = ReferenceEquals(c, card);
        if (ReferenceEquals(card, SettingsCard))
        {
            SetAuto.IsChecked = _config.Auto;
            SetFolderText.Text = _engine.Folder;
            // Checking the files needs an installed version and a reachable server, and is offered
            // only in the Stale or Ready phase.
            SetCheck.IsEnabled = _engine.Version.Length > 0 && !_engine.Offline
                && (_engine.Phase == Phase.Stale || _engine.Phase == Phase.Ready);
            // Removing is hidden while files are being written, the launcher updates itself or the
            // game runs.
            SetRemove.IsVisible = !(_engine.Phase == Phase.Work
                || _engine.Phase == Phase.Self || _engine.Phase == Phase.Plays);
        }
        if (ReferenceEquals(card, ReportCard))
        {
            RepSay.Text = "";
            RepWords.Text = "";
            RepSend.IsEnabled = true;
            // Keeps whatever name was typed before when no player is signed in.
            RepWho.Text = _engine.Account.Player.Length > 0 ? _engine.Account.Player : RepWho.Text;
            RepWords.Focus();
        }
        if (ReferenceEquals(card, SignCard))
        {
            SignSay.Text = "";
            // The password is cleared on every opening, so it never stays in the field between
            // visits.
            SignPass.Text = "";
            SignMail.Focus();
        }
    }

    /// <summary>
    /// Sets only the captions that do not depend on Engine state; Draw sets the rest.
    /// </summary>
    void Words()
    {
        Settings.Content = Localizer.Pick("Настройки", "Settings");
        ReportLink.Content = Localizer.Pick("Сообщить о проблеме", "Report a problem");
        SiteLink.Content = Localizer.Pick("Сайт", "Website");
        NewsCap.Text = Localizer.Pick("Что нового", "What's new");
        FolderCap.Text = Localizer.Pick("Куда установить", "Install to");
        FolderPick.Content = Localizer.Pick("Изменить", "Change");

        SetHead.Text = Localizer.Pick("Настройки", "Settings");
        SetAuto.Content = Localizer.Pick("Ставить обновления сразу", "Install updates right away");
        SetCheck.Content = Localizer.Pick("Проверить файлы игры", "Check the game's files");
        SetFolder.Content = Localizer.Pick("Открыть папку", "Open the folder");
        SetLanguage.Content = Localizer.Pick("English", "Русский");
        SetRemove.Content = Localizer.Pick("Удалить игру", "Remove the game");
        SetNote.Text = Localizer.Pick("Проверка читает все файлы и скачивает заново только испорченные.",
                           "The check reads every file and downloads only the spoiled ones again.");
        SetClose.Content = Localizer.Pick("Закрыть", "Close");

        RepHead.Text = Localizer.Pick("Что случилось?", "What happened?");
        RepAbout.Text = Localizer.Pick("Вместе с вашими словами уйдут журналы игры и лаунчера и сведения о компьютере. Голоса и паролей там нет.",
                           "Your words go with the journals of the game and the launcher and what computer this is. No voice, no passwords.");
        RepWho.Watermark = Localizer.Pick("Ваше имя", "Your name");
        RepWords.Watermark = Localizer.Pick("Что делали, что пошло не так, во сколько", "What you did, what went wrong, at what time");
        RepSend.Content = Localizer.Pick("Отправить", "Send");
        RepClose.Content = Localizer.Pick("Закрыть", "Close");

        SignHead.Text = Localizer.Pick("Вход", "Sign in");
        SignAbout.Text = Localizer.Pick("Тот же аккаунт, что на сайте.", "The same account as on the website.");
        SignMail.Watermark = Localizer.Pick("Почта", "Email");
        SignPass.Watermark = Localizer.Pick("Пароль", "Password");
        SignGo.Content = Localizer.Pick("Войти", "Sign in");
        SignClose.Content = Localizer.Pick("Отмена", "Cancel");
        SignNew.Content = Localizer.Pick("Создать аккаунт", "Create account");

        RemHead.Text = Localizer.Pick("Удалить MIRALOR?", "Remove MIRALOR?");
        RemAbout.Text = Localizer.Pick("Удалятся игра и лаунчер. Ваши лобби, счёт и костюмы останутся на этом компьютере.",
                           "The game and the launcher will be removed. Your lobbies, balance and outfits stay on this computer.");
        RemGo.Content = Localizer.Pick("Удалить", "Remove");
        RemClose.Content = Localizer.Pick("Отмена", "Cancel");
        _notes = "-";
    }

    /// <summary>
    /// Picks the heading, subtitle, main button text (act), second button text and whether the main
    /// button is enabled (live) from the phase, then applies them. An empty act hides the main
    /// button, and an empty second hides the second one. Example: in Plays, act is "Playing" and
    /// live is false, so a disabled button is shown.
    /// </summary>
    void Draw()
    {
        var c = _engine.Channel;
        var (need, all) = _engine.Needs;
        string head = "", sub = "", act = "", second = "";
        bool live = true;

        switch (_engine.Phase)
        {
            case Phase.Absent:
                // A missing build for this system comes before the connection check, so its
                // message wins even when the server is unreachable.
                if (!_engine.ForThisSystem)
                {
                    head = Localizer.Pick("Для этой системы игры ещё нет", "Not for this system yet");
                    sub = Localizer.Pick("Она появится здесь сама.", "It will appear here by itself.");
                }
                else if (c == null)
                {
                    head = Localizer.Pick("Нет связи", "No connection");
                    sub = Localizer.Pick("Сервер не отвечает. Проверьте интернет и попробуйте ещё раз.",
                              "The server does not answer. Check your internet and try again.");
                    act = Localizer.Pick("Ещё раз", "Try again");
                }
                else
                {
                    head = Localizer.Pick("Установите игру", "Install the game");
                    sub = Localizer.Pick($"Версия {_engine.Newest}. Скачать {Localizer.Size(need)}, на диске займёт {Localizer.Size(all)}.",
                              $"Version {_engine.Newest}. {Localizer.Size(need)} to download, {Localizer.Size(all)} on the disk.");
                    act = Localizer.Pick("Установить", "Install");
                }
                break;
            case Phase.Stale:
                // Stale with the same version as the newest means the version is current and some
                // files are missing, so the action is a repair.
                if (_engine.Version != _engine.Newest)
                {
                    head = Localizer.Pick("Вышла новая версия", "A new version is out");
                    sub = Localizer.Pick($"У вас {_engine.Version}, вышла {_engine.Newest}. Играть вместе можно только на одной версии.",
                              $"You have {_engine.Version}, {_engine.Newest} is out. Playing together needs the same version.");
                    act = Localizer.Pick("Обновить", "Update");
                }
                else
                {
                    head = Localizer.Pick("Не хватает файлов", "Files are missing");
                    sub = Localizer.Pick("Лаунчер докачает только их.",
                              "The launcher will download only those.");
                    act = Localizer.Pick("Починить", "Repair");
                }
                // Update or repair stays disabled while the server cannot be reached.
                live = !_engine.Offline;
                break;
            case Phase.Work:
                // The heading says updating only when a version is already installed and differs
                // from the newest; otherwise it says installing, or checking for a deep check.
                head = _engine.Deep ? Localizer.Pick("Проверяем файлы", "Checking the files")
                     : _engine.Version.Length > 0 && _engine.Version != _engine.Newest
                       ? Localizer.Pick("Обновляем до " + _engine.Newest, "Updating to " + _engine.Newest)
                       : Localizer.Pick("Устанавливаем", "Installing");
                sub = _engine.Waits
                    ? Localizer.Pick("Связь пропала. Продолжим сами, когда она вернётся.",
                          "The connection is lost. It goes on by itself when it's back.")
                    : Localizer.Pick("Окно можно свернуть. Прерванная загрузка продолжится с того же места.",
                          "You can minimise the window. A broken-off download goes on from the same place.");
                second = Localizer.Pick("Остановить", "Stop");
                break;
            case Phase.Self:
                head = Localizer.Pick("Обновляем лаунчер", "Updating the launcher");
                sub = Localizer.Pick("Он сейчас перезапустится.", "It will restart in a moment.");
                break;
            case Phase.Plays:
                head = Localizer.Pick("Игра запущена", "The game is on");
                sub = Localizer.Pick("Лаунчер можно закрыть.", "The launcher can be closed.");
                act = Localizer.Pick("Играем", "Playing");
                live = false;
                break;
            case Phase.Ready:
                // This branch order is repeated in Next, so the button caption and what the button
                // does stay in step.
                if (!_engine.MayPlay && !_engine.Account.In)
                {
                    head = Localizer.Pick("Войдите в аккаунт", "Sign in");
                    sub = Localizer.Pick("Игра запускается для аккаунта сайта.", "The game starts for an account of the website.");
                    act = Localizer.Pick("Войти", "Sign in");
                }
                else if (!_engine.MayPlay)
                {
                    head = Localizer.Pick("На аккаунте нет игры", "This account has no game");
                    sub = Localizer.Pick($"Вы вошли как {_engine.Account.Player}. Купите игру или введите ключ на сайте.",
                              $"You are {_engine.Account.Player}. Buy the game or enter a key on the website.");
                    act = Localizer.Pick("Открыть сайт", "Open the website");
                    second = Localizer.Pick("Проверить ещё раз", "Check again");
                }
                else if (!_engine.Offline && !_engine.ForThisSystem && _engine.Version != _engine.Newest)
                {
                    // Their own platform's game is not out yet: they play
                    // what they have until it lands, by choice.
                    head = Localizer.Pick("Вышла версия " + _engine.Newest, "Version " + _engine.Newest + " is out");
                    sub = Localizer.Pick($"Для вашей системы её пока нет, у вас {_engine.Version}. С друзьями на новой версии сыграть не получится.",
                              $"Not for your system yet, you have {_engine.Version}. You can't join friends who play the new one.");
                    act = Localizer.Pick("Играть", "Play");
                }
                else
                {
                    head = Localizer.Pick("Всё готово", "Ready to play");
                    sub = _engine.Offline
                        ? Localizer.Pick($"Версия {_engine.Version}. Сервер не отвечает, обновления не проверены.",
                              $"Version {_engine.Version}. The server does not answer, updates are not checked.")
                        : Localizer.Pick($"Версия {_engine.Version}, последняя.",
                              $"Version {_engine.Version}, the latest.");
                    act = Localizer.Pick("Играть", "Play");
                }
                break;
            default:
                head = Localizer.Pick("Минуту", "One moment");
                sub = Localizer.Pick("Спрашиваем сервер, что нового.", "Asking the server what's new.");
                break;
        }

        Head.Text = head;
        Sub.Text = sub;
        Go.Content = act;
        Go.IsVisible = act.Length > 0;
        Go.IsEnabled = live;
        Second.Content = second;
        Second.IsVisible = second.Length > 0;
        // The folder row appears only where Install is offered: Absent phase, server reachable and
        // a build for this system.
        FolderRow.IsVisible = _engine.Phase == Phase.Absent && c != null && _engine.ForThisSystem;
        FolderText.Text = _engine.Folder;
        Bar.IsVisible = _engine.Phase == Phase.Work || _engine.Phase == Phase.Self;
        Fault.Text = _engine.Fault;
        // The fault text is hidden while work is in progress and shown again once the phase
        // changes.
        Fault.IsVisible = _engine.Fault.Length > 0 && _engine.Phase != Phase.Work;

        // English falls back to the Russian message when the English one is empty; an empty result
        // hides the banner.
        string note = c == null ? "" : Localizer.Pick(c.MessageRu, c.MessageEn.Length > 0 ? c.MessageEn : c.MessageRu);
        Banner.IsVisible = note.Length > 0;
        BannerText.Text = note;
        // The account button is hidden with no server answer or when the channel sets Account to
        // "off".
        Who.IsVisible = c != null && c.Account != "off";
        Who.Content = _engine.Account.In
            ? _engine.Account.Player + Localizer.Pick(" · выйти", " · sign out")
            : Localizer.Pick("Войти", "Sign in");
        Versions.Text = Localizer.Pick("лаунчер ", "launcher ") + Here.Version;

        ShowNews(c);
        Step();
    }

    void ShowNews(Channel? c)
    {
        // The key joins the channel's Time and note count, so the list is rebuilt only when either
        // changes or after Words resets _notes. A null channel gives "", which clears and hides
        // the list.
        string key = c == null ? "" : c.Time + c.Notes.Count;
        if (key == _notes)
            return;
        _notes = key;
        News.Children.Clear();
        NewsBox.IsVisible = c is { Notes.Count: > 0 };
        foreach (var n in c?.Notes ?? new List<Note>())
        {
            var head = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
                Margin = new Avalonia.Thickness(0, 10, 0, 2) };
            head.Children.Add(new TextBlock { Text = n.Version, Classes = { "b" } });
            head.Children.Add(new TextBlock { Text = n.Date, Classes = { "small" },
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            News.Children.Add(head);
            News.Children.Add(new TextBlock
            {
                Text = Localizer.Ru || n.En.Length == 0 ? n.Ru : n.En,
                Classes = { "sub" },
            });
        }
    }

    void Tick()
    {
        var now = DateTime.UtcNow;
        if (Bar.IsVisible)
            Step();
        // Engine.Watch is called at most once every 3 s, and only while the game runs.
        if (_engine.Phase == Phase.Plays && now - _watched > TimeSpan.FromSeconds(3))
        {
            _watched = now;
            _engine.Watch();
        }
        // Re-checks the server every 10 minutes, or every minute while offline, only in idle
        // phases and only when no card is open, so a card is not redrawn under the user.
        if (now - _asked > TimeSpan.FromMinutes(_engine.Offline ? 1 : 10)
            && (_engine.Phase == Phase.Absent || _engine.Phase == Phase.Stale || _engine.Phase == Phase.Ready)
            && !Shade.IsVisible)
        {
            _asked = now;
            _engine.Check(true);
        }
    }

    void Step()
    {
        // Step is also called from Draw, so it must do nothing while the bar is hidden.
        if (!Bar.IsVisible)
            return;
        var p = _engine.Now;
        // Example: Done 250 of All 1000 gives share 0.25. With no total, the Finish step counts as
        // full and any other step as empty.
        double share = p.All > 0 ? Math.Clamp((double)p.Done / p.All, 0, 1)
            : p.Step == Miralor.Files.Step.Finish ? 1 : 0;
        // Before layout the bar's width is still 0, so 520 stands in for it; 0.25 then gives a
        // fill 130 wide.
        Fill.Width = Math.Max(0, (Bar.Bounds.Width > 0 ? Bar.Bounds.Width : 520) * share);
        // Look shows a percentage only during a deep check, and Gather always shows one. Other
        // steps with no total show nothing; otherwise the text shows done of total, plus either a
        // waiting note or the speed and the time left.
        BarText.Text = p.Step switch
        {
            Miralor.Files.Step.Look => Localizer.Pick("Смотрим, что уже есть", "Looking at what is here")
                + (_engine.Deep ? $": {share * 100:0}%" : ""),
            Miralor.Files.Step.Gather => Localizer.Pick("Собираем то, что уже есть", "Gathering what is here") + $": {share * 100:0}%",
            Miralor.Files.Step.Finish => Localizer.Pick("Ставим на место", "Putting it in place"),
            _ when p.All == 0 => "",
            _ => Localizer.Pick(Localizer.Size(p.Done) + " из " + Localizer.Size(p.All), Localizer.Size(p.Done) + " of " + Localizer.Size(p.All))
                + (_engine.Waits || _engine.Stalled ? Localizer.Pick(" · ждём связь", " · waiting for the connection")
                   : _engine.Speed > 1000
                     ? $" · {Localizer.Size((long)_engine.Speed)}{Localizer.Pick("/с", "/s")} · {Localizer.Pick("осталось", "left")} {Localizer.Time((p.All - p.Done) / _engine.Speed)}"
                     : ""),
        };
    }

    void Next()
    {
        switch (_engine.Phase)
        {
            case Phase.Absent:
                // With no channel the main button reads "Try again", so it asks the server again
                // instead of installing.
                if (_engine.Channel == null) _engine.Check(false);
                else _engine.Install(false);
                break;
            case Phase.Stale:
                _engine.Install(false);
                break;
            case Phase.Ready:
                if (!_engine.MayPlay && !_engine.Account.In)
                    Open(SignCard);
                else if (!_engine.MayPlay)
                    Here.Open(_engine.Site + "/account");
                else
                {
                    _engine.Play();
                    // The window is minimised only when Play really moved the Engine into the
                    // Plays phase; if the start fails, the window stays up.
                    if (_engine.Phase == Phase.Plays)
                        WindowState = WindowState.Minimized;
                }
                break;
            case Phase.Work:
                break;
        }
    }

    void Side()
    {
        // The second button means Stop during work and "Check again" in the Ready phase; in other
        // phases it does nothing.
        if (_engine.Phase == Phase.Work) _engine.Stop();
        else if (_engine.Phase == Phase.Ready) _engine.Check(false);
    }

    async Task Pick()
    {
        var dir = await StorageProvider.OpenFolderPickerAsync(
            new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = Localizer.Pick("Куда установить MIRALOR", "Where to install MIRALOR"),
            });
        // A cancelled picker returns no folders, and a folder without a local path is ignored.
        if (dir.Count > 0 && dir[0].TryGetLocalPath() is { } path)
            _engine.Choose(path);
    }

    async Task SignIn()
    {
        // The disabled button doubles as an in-progress flag for both the click and the Enter key.
        if (!SignGo.IsEnabled)
            return;
        SignGo.IsEnabled = false;
        SignSay.Text = "";
        // Null text is sent as empty, and Enter returns null on success or an error message to
        // show.
        string? error = await _engine.Account.Enter(SignMail.Text ?? "", SignPass.Text ?? "");
        SignGo.IsEnabled = true;
        // The password field is cleared after every attempt, whether it worked or not.
        SignPass.Text = "";
        if (error == null)
            Open(null);
        else
            SignSay.Text = error;
        // Redraws so the account button and the Ready texts reflect the new sign-in state.
        Draw();
    }

    async Task SendReport()
    {
        if (_sends)
            return;
        _sends = true;
        RepSend.IsEnabled = false;
        RepSay.Text = Localizer.Pick("Отправляем…", "Sending…");
        string who = RepWho.Text ?? "", words = RepWords.Text ?? "";
        string game = _engine.Version + " (" + _engine.Folder + ")";
        // The archive is built off the UI thread, and Send gives back the number the server
        // assigned, or null.
        byte[] zip = await Task.Run(() => Report.Make(who, words, game));
        string? received = await Report.Send(_engine.Site, zip);
        if (received != null)
        {
            RepSay.Text = Localizer.Pick("Отправлено, номер " + received + ". Спасибо!",
                              "Sent, number " + received + ". Thank you!");
        }
        else
        {
            // On failure the archive is saved with Report.Keep and its file name shown, and Send
            // is enabled again for another try.
            string kept = Report.Keep(zip);
            RepSay.Text = Localizer.Pick("Сервер не принял. Отчёт лежит на рабочем столе: "
                + Path.GetFileName(kept) + " — пришлите его сами.",
                "The server did not take it. The report is on your desktop: "
                + Path.GetFileName(kept) + ". Please send it yourself.");
            // After a successful send the button stays disabled until Open resets it the next time
            // the card opens.
            RepSend.IsEnabled = true;
        }
        _sends = false;
    }

    async void Remove()
    {
        var installed = _engine.Game?.Installed;
        // Refuses to uninstall while the installed game's process runs, and tells the user on the
        // card instead.
        if (installed != null && Here.GameRuns(_engine.Game!.Root, installed.Start))
        {
            RemAbout.Text = Localizer.Pick("Сначала закройте игру.", "Close the game first.");
            return;
        }
        try
        {
            await _engine.Uninstall();
            // The launcher's own files are removed only after Engine.Uninstall completes without
            // throwing.
            Here.Remove();
            Close();
        }
        catch (Exception x) when (x is IOException || x is UnauthorizedAccessException
            || x is BusyException)
        {
            Log.Write("remove: " + x);
            RemAbout.Text = Localizer.Pick("Не всё удалилось: ", "Not all of it is gone: ") + x.Message;
        }
    }
}
