using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ShutterVaultHub.Localization
{
    /// <summary>
    /// Process-wide language state. Translations are keyed by the English text. Spanish is applied
    /// by swapping strings on live elements, and each original is recorded so a switch back to
    /// English can restore it.
    /// </summary>
    public static class Loc
    {
        /// <summary>Computer follows the display language; otherwise a fixed choice.</summary>
        public const string Automatic = "auto", English = "en", Spanish = "es";

        /// <summary>The culture actually in use ("en" or "es").</summary>
        public static string Current { get; private set; } = English;

        /// <summary>The culture for numeric and date text.</summary>
        public static CultureInfo Culture { get; private set; } = CultureInfo.CurrentCulture;
        public static bool IsSpanish => Current == Spanish;

        private static bool _installed;
        private static Dictionary<string, string> _es = new();         // English → Spanish
        private static bool _wasSpanish;                               // lets a switch back to English restore the originals

        /// <summary>The English → Spanish table, loaded on first use.</summary>
        public static IReadOnlyDictionary<string, string> SpanishTable
        {
            // When the resource is missing or unreadable, the table stays empty, so every read of
            // this property loads it again.
            get { if (_es.Count == 0) _es = LoadSpanish(); return _es; }
        }
        // Captured once at launch, before any Use() changes the thread cultures.
        private static readonly CultureInfo _computer = CultureInfo.CurrentCulture;
        private static readonly CultureInfo _computerUI = CultureInfo.CurrentUICulture;
        private static Dictionary<string, string> LoadSpanish()
        {
            try
            {
                using var s = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("ShutterVaultHub.Localization.es.json");
                if (s == null) return new();             // no table → everything in English
                // A null result or any exception gives an empty table, which leaves every string
                // in English.
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new();
            }
            catch { return new(); }
        }

        /// <summary>
        /// Returns the "Language" string from settings.json. It returns null when the file is
        /// absent, unreadable or not JSON, or when the property is not a string. SVHUB_SETTINGS_DIR
        /// replaces the default folder, using the same rule as the server's pid file.
        /// </summary>
        private static string? ReadSetting()
        {
            try
            {
                string? dir = Environment.GetEnvironmentVariable("SVHUB_SETTINGS_DIR");
                string path = !string.IsNullOrWhiteSpace(dir)
                    ? Path.Combine(dir, "settings.json")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HomeVaultHub", "settings.json");
                if (!File.Exists(path)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                return doc.RootElement.TryGetProperty("Language", out var lang) && lang.ValueKind == JsonValueKind.String
                    ? lang.GetString() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The result is only ever "es" or "en": any other display language gives English. With no
        /// argument this reads InstalledUICulture, whereas Resolve passes the UI culture captured
        /// at launch.
        /// </summary>
        public static string FromComputer(CultureInfo? ui = null)
        {
            // Computer follows the DISPLAY language.
            return string.Equals((ui ?? CultureInfo.InstalledUICulture).TwoLetterISOLanguageName, Spanish,
                                  StringComparison.OrdinalIgnoreCase) ? Spanish : English;
        }

        /// <summary>The one place a stored preference becomes a language.</summary>
        public static string Resolve(string? setting, CultureInfo? ui = null)
            => (setting ?? Automatic) switch
            {
                English => English,
                Spanish => Spanish,
                _ => FromComputer(ui ?? _computerUI),
            };

        /// <summary>
        /// Choose the language and keep translating windows and controls as they load.
        /// Class handlers are registered only once.
        /// </summary>
        public static void Install(string? setting = null)
        {
            // Use runs on every call, so calling Install again still changes the language. The
            // class handlers below are registered only on the first call.
            Use(Resolve(setting ?? ReadSetting()));
            if (_installed) return;
            _installed = true;

            // handledEventsToo is true, so an element is still translated when another handler has
            // already marked the event handled.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
            EventManager.RegisterClassHandler(typeof(FrameworkContentElement), FrameworkContentElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
            // A tooltip's content is shown in its own popup, which the owner's tree walk does not
            // reach, so it is translated when it opens.
            EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent, new RoutedEventHandler(OnLoaded), true);
            // Every resize translates the element again. This can reach a plain string set after
            // Loaded, provided the element's size changed.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(OnSizeChanged), true);
        }

        /// <summary>
        /// Choose the language, for the whole process.
        /// </summary>
        public static void Use(string language)
        {
            // Anything but "es" becomes English, including "auto", so callers pass the result of
            // Resolve.
            Current = language == Spanish ? Spanish : English;
            // This flag never clears. After Spanish has been used once, walks and handlers keep
            // running in English so they can restore the recorded originals.
            if (IsSpanish) _wasSpanish = true;
            if (IsSpanish && _es.Count == 0) _es = LoadSpanish();
            // The computer's own culture when its language matches; otherwise a fixed one.
            CultureInfo ui = string.Equals(_computer.TwoLetterISOLanguageName, Current, StringComparison.OrdinalIgnoreCase)
                ? _computer
                : (IsSpanish ? new CultureInfo("es-MX") : new CultureInfo("en-US"));
            // Sets the defaults for threads created later and the culture of the calling thread.
            // Threads that already exist keep their culture. For example, on an es-ES computer
            // Spanish keeps es-ES, while English uses en-US.
            Culture = ui;                                 // numeric & date text
            CultureInfo.DefaultThreadCurrentUICulture = ui;
            CultureInfo.DefaultThreadCurrentCulture = ui;
            CultureInfo.CurrentUICulture = ui;
            CultureInfo.CurrentCulture = ui;
        }
        public static event Action? Changed;
        public static void Switch(string language)
        {
            // Each window and each listener is wrapped separately, so one failure does not stop
            // the rest.
            Use(language);
            // Re-translate every open window, then tell listeners.
            if (Application.Current != null)
                foreach (Window w in Application.Current.Windows)
                    try { TranslateTree(w); } catch { }
            try { Changed?.Invoke(); } catch { }
        }

        /// <summary>
        /// Translate one string. An absent entry is the English itself.
        /// </summary>
        public static string T(string english)
        {
            if (!IsSpanish || string.IsNullOrEmpty(english)) return english;
            // An entry mapped to an empty string counts as absent.
            return _es.TryGetValue(english, out string? es) && !string.IsNullOrEmpty(es) ? es : english;
        }

        /// <summary>
        /// Translate a FORMAT STRING, then fill it with Loc.Culture.
        /// If the translated template is malformed, the English one is used.
        /// </summary>
        public static string F(string englishPattern, params object[] args)
        {
            // Only the Spanish template is retried. A FormatException from the English pattern
            // itself reaches the caller.
            try { return string.Format(Culture, T(englishPattern), args); }
            catch (FormatException) { return string.Format(Culture, englishPattern, args); }
        }

        /// <summary>
        /// Per element and per property, this holds the English key and the value Swap last wrote.
        /// Entries disappear with the element. This is how Swap tells its own text from a value
        /// that other code set later.
        /// </summary>
        private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, (string enKey, string set)>> _texts = new();

        /// Walk a visual tree (live or from XAML) and translate its User-visible strings.
        public static void TranslateTree(DependencyObject root)
        {
            // The seen set stops any object being visited twice, since the logical and visual
            // trees overlap.
            if (root == null || (!IsSpanish && !_wasSpanish)) return;
            HashSet<DependencyObject> seen = new();
            void Walk(DependencyObject o)
            {
                if (o == null || !seen.Add(o)) return;
                try { Translate(o); } catch { }
                // A TextBlock whose text is bound is left alone, children included.
                if (o is TextBlock tb && BindingOperations.GetBindingExpressionBase(tb, TextBlock.TextProperty) != null)
                    return;
                // Walk the logical tree and, for visuals, also the visual tree.
                foreach (var c in new List<object>(LogicalTreeHelper.GetChildren(o).Cast<object>()))
                    if (c is DependencyObject dc) Walk(dc);
                // VisualTreeHelper accepts both 2D and 3D visuals.
                if (o is Visual || o is Visual3D)
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++) Walk(VisualTreeHelper.GetChild(o, i));
                // Inlines are reached through the TextBlock that holds them.
                if (o is TextBlock tbx)
                    foreach (Inline i in new List<Inline>(tbx.Inlines))
                        Walk(i);
            }
            Walk(root);
        }

        // ---- one handler for every control, present and future ----------------

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Nothing to do while the process has only ever been in English.
            if (!IsSpanish && !_wasSpanish) return;
            // A Window translates its whole tree. Any other element only translates itself.
            if (sender is Window win)                          // a Window OWNS its whole tree
            {
                try { TranslateTree(win); } catch { }
                return;
            }
            try { Translate(sender as DependencyObject); } catch { }
        }

        private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        { if (!IsSpanish && !_wasSpanish) return; try { Translate(sender as DependencyObject); } catch { } }

        // ---- one place, never enumerated ---------------------------------------

        private static void Translate(DependencyObject? o)
        {
            if (o == null) return;
            switch (o)
            {
                case Window w:
                    Swap(w, Window.TitleProperty);
                    break;
                // Case order matters. The inline TextBlock case must come before the plain
                // TextBlock case. HeaderedContentControl must come before ContentControl, which it
                // derives from.
                case TextBlock tb when tb.Inlines.Count > 0 && BindingOperations.GetBindingExpressionBase(tb, TextBlock.TextProperty) == null:
                    // An inline-built TextBlock is translated run by run; swapping its
                    // `.Text` would replace the runs.
                    foreach (var i in new List<Inline>(tb.Inlines)) TranslateInline(i);
                    break;
                case TextBlock tb: Swap(tb, TextBlock.TextProperty); break;
                case HeaderedItemsControl hic: Swap(hic, HeaderedItemsControl.HeaderProperty); break;
                case HeaderedContentControl hcc: Swap(hcc, HeaderedContentControl.HeaderProperty); Swap(hcc, ContentControl.ContentProperty); break;
                case ContentControl cc: Swap(cc, ContentControl.ContentProperty); break;
                case Run r: Swap(r, Run.TextProperty); break;
            }
            // Applies to every FrameworkElement, a Window included. Swap only handles strings, so
            // a tooltip that holds an object is left alone.
            if (o is FrameworkElement fe)
            {
                Swap(fe, FrameworkElement.ToolTipProperty);
                Swap(fe, System.Windows.Automation.AutomationProperties.NameProperty);
                Swap(fe, System.Windows.Automation.AutomationProperties.HelpTextProperty);
            }
        }

        private static void TranslateInline(Inline i)
        {
            switch (i)
            {
                // Runs are swapped and Spans are entered. Other inline kinds are left as they are.
                case Run r: Swap(r, Run.TextProperty); return;
                case Span s:
                    foreach (var child in new List<Inline>(s.Inlines)) TranslateInline(child);
                    break;
            }
        }

        /// <summary>
        /// Replace a string property's value with its translation — recording the original,
        /// and never touching a value that is currently BOUND (that would orphan the binding).
        /// </summary>
        private static void Swap(DependencyObject o, DependencyProperty p)
        {
            // Only a bound value is off-limits: assigning TO it orphans a real binding.
            // A LOCALLY SET value can be swapped, with the original kept for switching back.
            if (BindingOperations.GetBindingExpressionBase(o, p) != null) return;
            // This also skips expressions that are not bindings, such as DynamicResource values.
            if (DependencyPropertyHelper.GetValueSource(o, p).IsExpression) return;
            // Only non-empty strings are handled. Non-string content, such as a child element, is
            // left for the tree walk.
            if (o.GetValue(p) is not string cur || cur.Length == 0) return;
            var map = _texts.GetOrCreateValue(o);                  // one ConditionalWeakTable lookup per element, not two
            string enKey;
            // When the current value is the one Swap wrote, the recorded English key is reused. In
            // English mode T(enKey) then restores the original: "Cancel" is written as "Cancelar"
            // and later restored as "Cancel". A value changed by other code is re-keyed. A known
            // English key stays as it is. Otherwise the value is reverse-looked-up as Spanish,
            // taking the first match in a linear scan. Unknown text is its own key.
            if (map.TryGetValue(p, out var rec) && rec.set == cur) enKey = rec.enKey;   // keys are always English
            else enKey = !_es.ContainsKey(cur) ? _es.FirstOrDefault(kv => kv.Value == cur).Key ?? cur : cur;   // already Spanish: its English key
            string want = T(enKey);
            if (want != cur) o.SetValue(p, want);
            // A record is stored even when nothing changed, so later calls know the English.
            map[p] = (enKey, want);
        }
    }

    /// <summary>
    /// Translate a NON-BOUND string property from XAML.
    ///
    ///   Title="{loc:T 'Some text'}"
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class TExtension : MarkupExtension
    {
        /// <summary>
        /// ConstructorArgument lets XAML pass the text positionally, as in {loc:T 'text'}.
        /// </summary>
        [ConstructorArgument("text")] public string Text { get; set; } = "";
        public TExtension() { }
        public TExtension(string text) => Text = text;
        /// <summary>
        /// The value is translated once, when the XAML loads. A later Switch changes it only
        /// through Swap's reverse lookup.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Text);
    }
}
