/*
 * Defines two small windows, an about box and a help window, each built entirely in its
 * constructor from a language code. Both choose German text only when the code is exactly "de" and
 * English for any other value, and take their titles from I18n.T with the same code. The about box
 * shows fixed text, two links handed to the shell through OpenUrl, and an OK button. The help
 * window shows one long read-only text that fills it. Neither keeps state beyond its controls, so
 * a caller only constructs and shows them.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Festplattenwarner
{
    /// <summary>
    /// Fixed-size dialog. The OK button's DialogResult lets a ShowDialog caller receive OK and
    /// close it without a click handler.
    /// </summary>
    internal sealed class AboutForm : Form
    {
        /// <summary>
        /// The code only selects strings. A null or unknown code yields English body text, while
        /// the title depends on what I18n.T returns for it.
        /// </summary>
        public AboutForm(string language)
        {
            Text = I18n.T(language, "About");
            // Centering applies when the form has a parent or owner at show time, as when
            // ShowDialog is called from another window.
            StartPosition = FormStartPosition.CenterParent;
            // A fixed border with no maximize or minimize box keeps the hand-placed layout below
            // intact, since every control uses absolute coordinates.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // ClientSize excludes the title bar and borders, so the area matches the coordinates
            // below. The OK button ends at x 326+84=410 and y 184+30=214, leaving margins of 20
            // and 16 pixels.
            ClientSize = new Size(430, 230);
            // Set before the controls are created, so labels and links without their own Font
            // inherit this 9-point face as an ambient property. The title overrides it.
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;
            // The product title is the same in both languages. Starting at x 18 with width 390, it
            // ends at 408, inside the 430-pixel client area.
            Label title = new Label { Text = "Festplattenwarner 2026.06.02.40", Font = new Font("Segoe UI", 14F, FontStyle.Bold), Location = new Point(18, 18), Size = new Size(390, 30) };
            Controls.Add(title);
            // Only the exact code "de" selects German. The two sentences are split by a CR LF
            // pair, and the 45-pixel height leaves room for two lines at 9 points.
            Label text = new Label { Text = language == "de" ? "Windows-Tray-App zur ruhigen Speicherplatzüberwachung.\r\nEntwickelt mit Codex nach ZensatraSoftware-Konventionen." : "Windows tray app for quiet disk space monitoring.\r\nDeveloped with Codex using ZensatraSoftware conventions.", Location = new Point(20, 58), Size = new Size(390, 45) };
            Controls.Add(text);
            // The shown text and the target passed to OpenUrl are separate literals, so changing
            // one does not change the other.
            LinkLabel mail = new LinkLabel { Text = "Festplattenwarner@diskwarn.example", Location = new Point(20, 112), Size = new Size(390, 24) };
            // The mailto scheme lets the shell open the default mail program with the address
            // filled in.
            mail.LinkClicked += (_, __) => OpenUrl("mailto:Festplattenwarner@diskwarn.example");
            Controls.Add(mail);
            LinkLabel web = new LinkLabel { Text = "https://www.diskwarn.example/Festplattenwarner/", Location = new Point(20, 142), Size = new Size(390, 24) };
            // Opens the page through the shell's default browser. As with the mail link, the label
            // text and the target are kept in two places.
            web.LinkClicked += (_, __) => OpenUrl("https://www.diskwarn.example/Festplattenwarner/");
            Controls.Add(web);
            // DialogResult.OK makes a click set the form's result and close it when shown with
            // ShowDialog, so no Click handler is needed.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(326, 184), Size = new Size(84, 30) };
            Controls.Add(ok);
            // Making it the AcceptButton lets the Enter key trigger the same close.
            AcceptButton = ok;
        }

        /// <summary>
        /// Hands a URL or mailto link to the shell and ignores any failure, so clicking a link
        /// never raises an exception into the form.
        /// </summary>
        static void OpenUrl(string url)
        {
            // UseShellExecute must be true so the string goes to its registered protocol handler.
            // With false, Process.Start would try to run it as an executable file. The empty catch
            // covers cases such as no handler being registered.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }

    /// <summary>
    /// Resizable help window. It keeps the default sizable border and holds one docked text box, so
    /// the text reflows as the window changes size.
    /// </summary>
    internal sealed class HelpForm : Form
    {
        public HelpForm(string language)
        {
            Text = I18n.T(language, "Help");
            StartPosition = FormStartPosition.CenterParent;
            // Unlike the about box, this sets Size, which includes the title bar and borders.
            // Nothing is placed by coordinates, and the docked box takes whatever client area
            // remains.
            Size = new Size(560, 420);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;
            // Dock Fill makes the box track the client area on resize. ReadOnly still allows
            // selecting and copying but not editing, and text longer than the window scrolls
            // inside the box.
            RichTextBox rich = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Text = language == "de"
                    ? "Festplattenwarner\r\n\r\nDie App prüft alle bereitstehenden Laufwerke im eingestellten Intervall. Startwert ist eine Prüfung pro Tag; möglich sind 1 Stunde bis 1 Monat.\r\n\r\nGewarnt wird, wenn der freie Platz unter die eingestellte GB-Grenze oder Prozent-Grenze fällt. Die Grafik zeigt den belegten Speicher und die Prozentangabe ist der belegte Anteil.\r\n\r\nDer Papierkorb wird pro Laufwerk angezeigt. Die Option zum Leeren des Papierkorbs bei Platzmangel ist standardmäßig ausgeschaltet.\r\n\r\nWarnungen können gesammelt in einem eigenen HTML-Fenster bewertet werden. Das Fenster ist direkt im Tray-Rechtsklick und in der Hilfe erreichbar, sortiert nach Priorität und kann dieselbe HTML-Ansicht bei Bedarf im Browser öffnen. Aktive und auf Wunsch abgelaufene Warnungen werden gezeigt, der auslösende Wert ist rot markiert, Laufwerke öffnen per Klick im Explorer und vorhandene Analysewerkzeuge wie TreeSize, WizTree, WinDirStat oder Hard Disk Sentinel werden verlinkt. Die App schreibt Warnungen automatisch als JSON und CSV unter data\\snapshots.\r\n\r\nCloud-Laufwerke und Cloud-Ordner werden sparsam erkannt: über Laufwerksbuchstaben, Windows SyncRootManager, Registry, Umgebungsvariablen, Provider-Konfigurationen wie Nextcloud/Dropbox/Box und direkte bekannte Benutzerordner. Die Erkennung liest Ordner nicht rekursiv; eine Cachegrößenmessung ist eine bewusste Einzelaktion. Nextcloud-Mehrkonto-Konfigurationen mit Einträgen wie localPath=G:/... werden unterstützt. Historische oder nicht installierte Cloud-Spuren werden grau angezeigt, fehlende Ordner kursiv. Die Cloudsuche läuft beim Start, auf Wunsch und monatlich. Bei unbekannten Cloud-Spuren kann eine vorbereitete E-Mail zur Verbesserung der kostenlosen Software erzeugt werden; sie wird nie automatisch gesendet.\r\n\r\nSMART/Temperatur nutzt bevorzugt Hard Disk Sentinel, wenn es installiert ist und aktuelle Statusdaten bereitstellt. Die App prüft zuerst die HDSentinel-WMI-Klasse root\\wmi:HDSentinel. Wenn WMI nicht verfügbar ist, folgen konfigurierte HDSentinel-XML-Pfade und der Exportordner E:\\HDSentinel. Erst danach wird smartctl aus smartmontools versucht.\r\n\r\nWenn ein SMART-Scan mit Fehlern abbricht, zum Beispiel wegen Windows-Zugriff ohne Adminrechte oder Timeout, wird SMART bis zum nächsten Kalendermonat pausiert. Die normale Speicherplatzprüfung läuft weiter. In dieser Pausenzeit verschwinden kaputte SMART-Aktionen aus dem Tray.\r\n\r\nSMART-Details zeigen Verlauf, Temperatur, Betriebsstunden, Einschaltungen, wichtige Fehlerzähler, Laufwerksnummer und den Risiko-Verlauf pro physischer Platte. Grenzwerte sind einstellbar, wenn SMART funktioniert. Unterfenster merken Größe, Position und Tabellen-Spalten. SMART-Kurven können als PNG, JPG, BMP, SVG oder in die Zwischenablage exportiert werden; alle SMART-Grafiken lassen sich zusammen als lokale HTML-Datei öffnen.\r\n\r\nExterne Laufwerke können eigene Profile erhalten. Die Topologie zeigt letzten und aktuellen Port-/Gehäusehinweis. Die Haupttabelle, SMART-Details und Unterfenster können Spalten ausblenden und speichern.\r\n\r\nDas Tray-Rechtsklickfenster ist zweispaltig gruppiert. Welche Einträge sichtbar sind, hängt vom aktuellen SMART-/Cloud-/Warnungszustand ab.\r\n\r\nWebseite: https://www.diskwarn.example/Festplattenwarner/\r\nKontakt: Festplattenwarner@diskwarn.example"
                    : "Festplattenwarner\r\n\r\nThe app checks all ready drives at the configured interval. The default is once per day; available intervals range from 1 hour to 1 month.\r\n\r\nWarnings are raised when free space falls below the configured GB or percentage threshold. The chart shows used space and the percentage label is the used percentage.\r\n\r\nRecycle bin size is shown per drive. Automatic recycle bin cleanup on low space is off by default.\r\n\r\nSMART/temperature prefers Hard Disk Sentinel when it is installed and provides fresh status data. The app first checks the HDSentinel WMI class root\\wmi:HDSentinel. If WMI is unavailable, it checks configured HDSentinel XML paths and the E:\\HDSentinel export folder. If a fresh XML file exists there, the app reads model, serial number, temperature, health, power-on time and other fields from XML. If no fresh XML exists, it uses a fresh HDSentinel status file, also from E:\\HDSentinel, for temperature and health. smartctl from smartmontools is tried only after that.\r\n\r\nIf a SMART scan aborts with errors, for example because Windows denies access without admin rights or the scan times out, SMART is paused until the next calendar month. The normal free-space check continues. During that pause, SMART entries are removed from the tray right-click menu so no broken action is offered. As soon as Hard Disk Sentinel or smartctl provides usable data again, the pause is cleared automatically.\r\n\r\nSMART details show trends, temperature, power-on hours, power cycles, important error counters and the risk trend per physical disk where the selected source provides these values. Thresholds are configurable from Help and the tray menu when SMART is working. The details window can export the visible columns as CSV or HTML and remembers column widths, hidden columns and presets.\r\n\r\nExternal drives can have their own profile: display name, free-space warning, temperature warning and optional backup expectation by day count or schedule. The topology view shows last and current port/enclosure hints. If the same external disk later appears under another letter or port, the app warns once and remembers the new state. The main table and SMART details can hide columns or switch to Standard, SMART, Backup and Minimal presets from the right-click menu. The safe read pattern can teach the app which SMART disk belongs to a partition; the table then shows whether the mapping is manual, learned, automatic or uncertain. The monthly report also lists slow SMART deterioration. HDSentinel raw data is available per disk from the right-click menu.\r\n\r\nWarnings can be reviewed in a dedicated internal HTML window. Active and resolved warnings can be shown, the triggering value is marked red, drives open in Explorer, and installed analysis tools such as TreeSize, WizTree, WinDirStat or Hard Disk Sentinel are linked. Warnings are written automatically as JSON and CSV under data\\snapshots.\r\n\r\nCloud folders are detected from drive letters, Windows SyncRootManager, registry, environment variables, provider configurations such as Nextcloud/Dropbox/Box and known user folders without recursive folder scans. Historical or not installed traces are gray, missing folders are italic. Cloud detection runs at startup, on request and monthly. Unknown cloud traces can prepare an email for improving the free app; the email is never sent automatically.\r\n\r\nSMART trend charts can be exported as PNG, JPG, BMP, SVG or copied to the clipboard. All SMART charts can also be exported into one local HTML report and opened in an internal window.\r\n\r\nRight-click the tray icon for the usual actions, including language switching. SMART actions are shown there only while a SMART source works.\r\n\r\nWebsite: https://www.diskwarn.example/Festplattenwarner/\r\nContact: Festplattenwarner@diskwarn.example"
            };
            // Added as the only control, so the fill docking has no siblings to share space with.
            Controls.Add(rich);
        }
    }
}
