/*
 * Supplies every user-visible interface text in German or English from a text key and a language
 * code. DetectDefaultLanguage derives one of the two codes, "de" or "en", from the current UI
 * culture. The settings overload reads the language from the settings object and forwards to the
 * string overload. The string overload reduces the language to a single German-or-not flag and
 * resolves the key through one large switch, so every language other than German yields English.
 * Unknown keys come back unchanged, and several texts are composite format strings whose numbered
 * placeholders the caller fills.
 */
using System;
using System.Globalization;

namespace Festplattenwarner
{
    /// <summary>
    /// A static class with no fields, so it holds no state and needs no setup or call order. Each
    /// result depends only on the arguments, except DetectDefaultLanguage, which also reads the
    /// calling thread's current UI culture. The same key and language therefore always give the
    /// same text, and nothing is cached between calls.
    /// </summary>
    internal static class I18n
    {
        /// <summary>
        /// Returns one of exactly two codes, "de" or "en", and never anything else. The result is
        /// meant to match the only value the German flag in the lookup accepts. It uses
        /// CurrentUICulture, the culture that governs interface language, not CurrentCulture, which
        /// governs number and date formatting.
        /// </summary>
        public static string DetectDefaultLanguage()
        {
            // Only the two-letter ISO language name is compared, so region variants collapse:
            // de-DE, de-AT and de-CH all give "DE"-insensitive "de". Any other culture falls to
            // "en": fr-FR gives "fr" and so "en", and the invariant culture, whose two-letter name
            // is "iv", also gives "en". The ordinal, case-insensitive comparison avoids
            // culture-sensitive matching rules while comparing against "de".
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("de", StringComparison.OrdinalIgnoreCase) ? "de" : "en";
        }

        /// <summary>
        /// Convenience overload that reads the current Language from the settings and forwards it.
        /// Settings must be non-null. Its Language must also be non-null, because the string
        /// overload calls Equals on it directly. Nothing is cached, so a language change in the
        /// settings takes effect on the very next call.
        /// </summary>
        public static string T(AppSettings settings, string key)
        {
            return T(settings.Language, key);
        }

        /// <summary>
        /// Resolves a key in two steps: it computes a German flag once, then each case picks its
        /// German or English literal with that flag. The language must be non-null, or the Equals
        /// call throws. The key is matched exactly and case-sensitively, and an unmatched key is
        /// returned as it was passed in.
        /// </summary>
        public static string T(string language, string key)
        {
            // The comparison is ordinal, ignores case and requires the whole string to equal "de".
            // "de" and "DE" both select German. "de-DE", " de" and the empty string all select
            // English, because they are not exactly two letters equal to "de". Callers must
            // therefore pass the short code, as DetectDefaultLanguage returns it, rather than a
            // full culture name.
            bool de = language.Equals("de", StringComparison.OrdinalIgnoreCase);
            // A switch on a string compares ordinally and case-sensitively, so "file" does not
            // reach the "File" case and instead falls through to the default. C# rejects duplicate
            // case labels at compile time, so each key maps to exactly one German and English
            // pair. The order of the cases has no effect on which entry is found.
            switch (key)
            {
                // The menu and command labels in this first group carry no placeholders, so
                // callers can show them exactly as returned. Texts that do contain placeholders
                // appear further down, and those must pass through composite formatting to fill
                // them in.
                case "File": return de ? "Datei" : "File";
                case "OpenDataFolder": return de ? "Datenordner oeffnen" : "Open data folder";
                case "ShowLog": return de ? "Protokoll anzeigen" : "Show log";
                case "ExportSettings": return de ? "Einstellungen exportieren" : "Export settings";
                case "ImportSettings": return de ? "Einstellungen importieren" : "Import settings";
                // This confirmation text asks about two actions, importing and backing up first,
                // within a single yes-or-no question. The class only returns the wording; whether
                // a backup really happens is decided wherever the answer is evaluated, not here.
                case "ConfirmImportSettings": return de ? "Einstellungen aus dieser Datei importieren und die aktuellen Einstellungen vorher sichern?" : "Import settings from this file and back up the current settings first?";
                case "SettingsImported": return de ? "Einstellungen wurden importiert." : "Settings have been imported.";
                case "Exit": return de ? "Beenden" : "Exit";
                // This entry and several others, such as the SMART CSV and HTML labels, return
                // identical text in both languages. They still go through the flag like every
                // other case, so every key resolves the same way regardless of whether a
                // translation differs.
                case "Export": return de ? "Export" : "Export";
                case "ExportTable": return de ? "Tabelle exportieren" : "Export table";
                case "ExportForecastTable": return de ? "Prognose exportieren" : "Export forecast";
                case "ExportSmartCsv": return de ? "SMART CSV" : "SMART CSV";
                case "ExportSmartHtml": return de ? "SMART HTML" : "SMART HTML";
                case "ExportSmartCsvHover": return de ? "Exportiert die sichtbaren SMART-Spalten als CSV." : "Exports the visible SMART columns as CSV.";
                case "ExportSmartHtmlHover": return de ? "Exportiert die sichtbaren SMART-Spalten als HTML-Tabelle." : "Exports the visible SMART columns as an HTML table.";
                case "CopySmartDetails": return de ? "SMART kopieren" : "Copy SMART";
                case "CopySmartDetailsHover": return de ? "Kopiert die sichtbaren SMART-Spalten in die Zwischenablage." : "Copies the visible SMART columns to the clipboard.";
                case "ExportAllSmartCharts": return de ? "SMART-Grafiken HTML" : "SMART charts HTML";
                // Some German texts, such as this hover text, contain real umlauts, while others
                // write them as oe, ae or ue. The source file's encoding therefore has to preserve
                // non-ASCII characters for these literals to reach the interface unchanged.
                case "ExportAllSmartChartsHover": return de ? "Exportiert alle SMART-Verlaufsgrafiken als lokale HTML-Datei und öffnet sie in einem eigenen Fenster." : "Exports all SMART trend charts as a local HTML file and opens it in its own window.";
                case "CopyTable": return de ? "Tabelle kopieren" : "Copy table";
                case "Copy": return de ? "Kopieren" : "Copy";
                case "ExportChart": return de ? "Grafik exportieren" : "Export chart";
                case "CopyChart": return de ? "Grafik kopieren" : "Copy chart";
                case "Help": return de ? "Hilfe" : "Help";
                case "UpdateCheck": return de ? "Update pruefen" : "Check for updates";
                case "UpdateChecking": return de ? "Online-Update wird geprueft..." : "Checking online update...";
                // This is a format string whose single placeholder follows a CR LF break, so the
                // failure detail starts on its own line. Formatting it with the detail "timeout"
                // yields "Update check failed:", then a line break, then "timeout". A literal
                // brace added to such a text would have to be doubled, or formatting would throw a
                // FormatException.
                case "UpdateCheckFailed": return de ? "Updatepruefung fehlgeschlagen:\r\n{0}" : "Update check failed:\r\n{0}";
                case "UpdateCurrent": return de ? "Diese Version ist aktuell.\r\nInstalliert: {0}" : "This version is current.\r\nInstalled: {0}";
                // Needs three arguments in this order: the online version, the installed version,
                // and a day count. Both languages use the same placeholder numbers, so one
                // argument list fits either language. Formatting the English text with "2.0",
                // "1.9" and 60 yields "Version 2.0 is available online.", a line with "Installed:
                // 1.9.", the question, and "Grace period: 60 days from first notice; ...". Each
                // double CR LF starts a new paragraph.
                case "UpdateAvailable": return de ? "Online ist Version {0} verfuegbar.\r\nInstalliert ist {1}.\r\n\r\nSoll das Update jetzt heruntergeladen und still installiert werden?\r\n\r\nFrist: {2} Tage seit erster Erinnerung, danach wird nur noch der Installationshinweis angezeigt." : "Version {0} is available online.\r\nInstalled: {1}.\r\n\r\nDownload and silently install the update now?\r\n\r\nGrace period: {2} days from first notice; afterwards only the installation notice is shown.";
                // Takes two arguments: the version as {0} and the elapsed days as {1}. The 60-day
                // figure is fixed wording and is not a placeholder. With "2.0" and 75, the English
                // text begins "Version 2.0 has been available for 75 days. The 60-day grace period
                // has expired."
                case "UpdateMandatory": return de ? "Version {0} ist seit {1} Tagen verfuegbar. Die 60-Tage-Frist ist abgelaufen.\r\n\r\nBitte installieren Sie das Update jetzt. Bis zur Installation wird nur noch dieser Installationshinweis angezeigt." : "Version {0} has been available for {1} days. The 60-day grace period has expired.\r\n\r\nPlease install the update now. Until it is installed, only this installation notice will be shown.";
                case "UpdateDownloadStarted": return de ? "Update-Setup wird heruntergeladen und geprueft." : "The update setup is being downloaded and verified.";
                // The two installer notices that follow carry no placeholders. They describe the
                // application exiting so setup can proceed and how to exit it manually from the
                // taskbar or tray; this method itself only returns the wording.
                case "UpdateInstallerStarted": return de ? "Setup wurde gestartet. Festplattenwarner beendet sich jetzt, damit das Update installieren kann." : "Setup has been started. Festplattenwarner will exit now so the update can install.";
                case "UpdateInstallFailed": return de ? "Update konnte nicht gestartet werden:\r\n{0}" : "The update could not be started:\r\n{0}";
                case "UpdateInstallManually": return de ? "Wenn die Installation meldet, dass Festplattenwarner noch laeuft: Bitte das Programm unten in der Taskbar/im Tray per Rechtsklick beenden und das Setup danach erneut starten." : "If setup reports that Festplattenwarner is still running: right-click the app in the taskbar/tray, exit it, and then start setup again.";
                case "ReportIssue": return de ? "Fehler melden" : "Report issue";
                // This is plain text with no placeholder, so it can be shown directly before a
                // report is built. The companion mail body on the next line is the one that takes
                // the report location as {0}.
                case "ErrorReportPrompt": return de ? "Es wird ein lokaler Fehlerbericht mit Einstellungen, Registry-Snapshot, Log und Historie erstellt. Danach kann eine Mail vorbereitet werden. Bitte fuegen Sie bei Anzeige- oder Layoutfehlern Screenshots der Mini-Grafik und des Hauptfensters bei, besonders wenn die Mini-Grafik ab der Summe abgeschnitten ist." : "A local error report with settings, registry snapshot, log and history will be created. Afterwards an email can be prepared. For display or layout issues, please attach screenshots of the mini chart and the main window, especially if the mini chart is cut off at the total row.";
                // A format string with one placeholder, placed after the label "Bericht" in German
                // or "Report" in English. Blank lines made of double CR LF separate its
                // paragraphs, so the body keeps its layout in a text that honours CR LF line
                // breaks.
                case "ErrorReportMailBody": return de ? "Bitte Fehlerbeschreibung ergaenzen.\r\n\r\nBitte Screenshots der Mini-Grafik und des Hauptfensters beifuegen, besonders wenn die Mini-Grafik ab der Summe abgeschnitten ist.\r\n\r\nBericht: {0}\r\nDer Bericht kann persoenliche Pfade oder Laufwerksnamen enthalten." : "Please add an error description.\r\n\r\nPlease attach screenshots of the mini chart and the main window, especially if the mini chart is cut off at the total row.\r\n\r\nReport: {0}\r\nThe report may contain personal paths or drive names.";
                case "ErrorReportCreated": return de ? "Fehlerbericht erstellt:\r\n{0}\r\n\r\nBitte bei Anzeigeproblemen Screenshots der Mini-Grafik und des Hauptfensters mitsenden." : "Error report created:\r\n{0}\r\n\r\nFor display issues, please also send screenshots of the mini chart and the main window.";
                case "ErrorReportFailed": return de ? "Fehlerbericht konnte nicht erstellt werden. Details stehen im Protokoll." : "The error report could not be created. Details are in the log.";
                case "SmartReport": return de ? "SMART-Bericht" : "SMART report";
                case "SmartDetails": return de ? "SMART-Details" : "SMART details";
                case "SmartThresholds": return de ? "SMART-Grenzwerte" : "SMART thresholds";
                case "SmartRecheck": return de ? "SMART neu pruefen" : "Recheck SMART";
                case "SmartRecheckAdmin": return de ? "SMART als Admin pruefen" : "Check SMART as admin";
                case "SmartDiagnostics": return de ? "SMART-Diagnose" : "SMART diagnostics";
                case "SmartSources": return de ? "SMART-Quellen" : "SMART sources";
                case "SmartDetailsHover": return de ? "Oeffnet Tabelle und Verlauf der SMART-Werte." : "Opens SMART table and trend view.";
                case "SmartSourcesHover": return de ? "Zeigt verwendete SMART-Quelle, Fallbacks und Diagnose." : "Shows SMART source, fallbacks and diagnostics.";
                case "SmartReportHover": return de ? "Erstellt und öffnet den aktuellen SMART-Bericht." : "Creates and opens the current SMART report.";
                case "SmartThresholdsHover": return de ? "Grenzwerte für SMART- und Temperaturwarnungen einstellen." : "Configure SMART and temperature warning thresholds.";
                case "SmartRecheckHover": return de ? "Startet jetzt eine neue Speicher- und SMART-Prüfung." : "Starts a new space and SMART check now.";
                case "SmartRecheckAdminHover": return de ? "Startet die SMART-Prüfung mit Adminrechten, wenn Windows direkten Zugriff blockiert." : "Starts the SMART check with admin rights when Windows blocks direct access.";
                case "SmartDiagnosticsHover": return de ? "Zeigt Quelle, Pfade, Fehler und Geräte der letzten SMART-Diagnose." : "Shows source, paths, errors and devices from the last SMART diagnostics.";
                case "SmartAdminStarted": return de ? "SMART-Pruefung mit Adminrechten gestartet. Nach der Windows-Bestaetigung werden die SMART-Dateien aktualisiert." : "SMART check with administrator rights started. After the Windows confirmation, SMART files will be updated.";
                // The two short status texts here each state a retry in the next month. That
                // schedule lives only in this wording; nothing in this class tracks retries or
                // time.
                case "SmartAdminNeeded": return de ? "SMART blockiert; naechster Versuch naechsten Monat." : "SMART blocked; next retry next month.";
                case "SmartScanTimeout": return de ? "SMART-Scan Timeout; naechster Versuch naechsten Monat." : "SMART scan timeout; next retry next month.";
                case "SmartctlMissing": return de ? "smartctl.exe wurde nicht gefunden. SMART-Werte werden ausgeblendet, bis smartmontools installiert ist." : "smartctl.exe was not found. SMART values are hidden until smartmontools is installed.";
                case "InstallSmartmontools": return de ? "smartmontools installieren" : "Install smartmontools";
                case "UninstallSmartmontools": return de ? "smartmontools deinstallieren" : "Uninstall smartmontools";
                case "SmartInstallTitle": return de ? "smartmontools fehlt" : "smartmontools missing";
                // The offer says it appears automatically only once, and the hover text a few
                // lines later says once per day for one minute. Both are wording only; this class
                // keeps no count and no timing.
                case "SmartInstallOffer": return de ? "smartctl.exe wurde nicht gefunden. Soll Festplattenwarner smartmontools jetzt per winget oder Chocolatey installieren? Diese Frage erscheint nur einmal automatisch." : "smartctl.exe was not found. Should Festplattenwarner install smartmontools now via winget or Chocolatey? This question is shown automatically only once.";
                case "SmartInstallNotice": return de ? "SMART fehlt" : "SMART missing";
                case "SmartInstallHover": return de ? "smartctl.exe fehlt. Klick: smartmontools installieren. Im Tray: smartmontools installieren oder deinstallieren. Dieser Hinweis erscheint einmal pro Tag fuer 1 Minute." : "smartctl.exe is missing. Click to install smartmontools. In the tray: install or uninstall smartmontools. This notice appears once per day for 1 minute.";
                case "SmartInstallStarted": return de ? "Installation gestartet. Falls Windows nachfragt, bitte bestaetigen. Danach 'Jetzt pruefen' ausfuehren." : "Installation started. If Windows asks, please confirm. Then run 'Check now'.";
                case "SmartUninstallStarted": return de ? "Deinstallation gestartet. Falls Windows nachfragt, bitte bestaetigen." : "Uninstall started. If Windows asks, please confirm.";
                case "SmartInstallerMissing": return de ? "Weder winget.exe noch choco.exe wurde gefunden. Ich kann die smartmontools-Webseite oeffnen." : "Neither winget.exe nor choco.exe was found. I can open the smartmontools website.";
                case "ConfirmSmartUninstall": return de ? "smartmontools wirklich deinstallieren?" : "Really uninstall smartmontools?";
                case "SmartTrend": return de ? "SMART-Verlauf" : "SMART trend";
                case "SmartNoData": return de ? "Noch keine SMART-Daten vorhanden." : "No SMART data yet.";
                // The threshold labels in this group read as a label followed by a value: most end
                // in "ab" or "from", some with a unit such as C or %. The spare label instead
                // reads "bis" or "up to", so its value is phrased as an upper bound rather than a
                // lower one.
                case "SmartTempThreshold": return de ? "Temperaturwarnung ab C" : "Temperature warning from C";
                case "SmartPendingThreshold": return de ? "Pending-Sektoren ab" : "Pending sectors from";
                case "SmartUncorrectableThreshold": return de ? "Unkorrigierbare Sektoren ab" : "Uncorrectable sectors from";
                case "SmartCrcThreshold": return de ? "CRC-Fehler ab" : "CRC errors from";
                case "SmartWearThreshold": return de ? "SSD-Verschleiss ab %" : "SSD wear from %";
                case "SmartSpareThreshold": return de ? "Available Spare bis %" : "Available spare up to %";
                case "SmartMediaThreshold": return de ? "Media/Data-Fehler ab" : "Media/data errors from";
                case "SmartReallocatedThreshold": return de ? "Reallocated-Sektoren ab" : "Reallocated sectors from";
                case "MonthlyReport": return de ? "Monatsbericht aktualisieren" : "Update monthly report";
                // The quiet-hours label fixes the span from 22 to 7 in the text itself. That span
                // wraps past midnight, and it does not change with any setting passed to this
                // method.
                case "QuietHours": return de ? "Ruhezeiten 22-7 Uhr" : "Quiet hours 22-7";
                case "ExternalMissingWarnings": return de ? "Fehlende externe Laufwerke warnen" : "Warn for missing external drives";
                case "ExternalChangeNotifications": return de ? "Externe An-/Abmeldung melden" : "Notify external connect/disconnect";
                case "ExternalProfile": return de ? "Externes Profil" : "External profile";
                case "ExternalProfiles": return de ? "Externe Profile" : "External profiles";
                case "ExternalProfilesHover": return de ? "Profile bekannter externer Laufwerke bearbeiten, auch wenn sie gerade abwesend sind." : "Edit profiles of known external drives, even when currently absent.";
                case "ExternalProfilesHint": return de ? "Bekannte externe Laufwerke. Profile gelten unabhaengig vom aktuellen Laufwerksbuchstaben; Backup-Warnungen erscheinen erst nach der eingestellten Tageszahl." : "Known external drives. Profiles are independent of the current drive letter; backup warnings appear only after the configured number of days.";
                case "ExternalTopology": return de ? "Topologie" : "Topology";
                case "ExternalTopologyHover": return de ? "Zeigt bekannte externe Datentraeger mit letztem und aktuellem Anschluss." : "Shows known external disks with last and current connection.";
                case "ExternalTopologyHint": return de ? "Externe Datentraeger nach Profil, Laufwerksbuchstabe, Disknummer und Port. Abwesende Laufwerke bleiben sichtbar, damit Port-/Gehaeusewechsel auffallen." : "External disks by profile, drive letter, disk number and port. Absent drives remain visible so port/enclosure changes stand out.";
                case "ExternalProfileDrive": return de ? "Laufwerk" : "Drive";
                case "ExternalProfileName": return de ? "Eigener Name" : "Custom name";
                case "ExternalProfileSpace": return de ? "Eigene Speicherschwelle" : "Custom space threshold";
                case "ExternalProfileTemp": return de ? "Eigene Temperaturschwelle" : "Custom temperature threshold";
                case "ExternalProfileKey": return de ? "Profil-Schluessel" : "Profile key";
                case "ExternalProfileHint": return de ? "Dieses Profil folgt dem erkannten Datentraeger; Laufwerksbuchstaben koennen wechseln. Port-/Gehaeusewechsel werden separat gemeldet." : "This profile follows the detected disk; drive letters may change. Port/enclosure changes are reported separately.";
                case "ExternalBackupExpected": return de ? "Backup erwartet" : "Backup expected";
                // The English text here starts in lower case, unlike most labels, so it reads as
                // the continuation of a value. The next key's format string, "{0} Tage" or "{0}
                // days", turns 14 into "14 Tage" or "14 days".
                case "ExternalBackupDays": return de ? "Tage bis Warnung" : "days until warning";
                case "ExternalBackupDaysValue": return de ? "{0} Tage" : "{0} days";
                case "ExternalBackupSchedule": return de ? "Backup-Plan" : "Backup schedule";
                case "RawSmartData": return de ? "HDSentinel-Rohdaten" : "HDSentinel raw data";
                case "Columns": return de ? "Spalten" : "Columns";
                case "ResetColumns": return de ? "Spalten zuruecksetzen" : "Reset columns";
                case "ColumnPresetStandard": return de ? "Preset: Standard" : "Preset: standard";
                case "ColumnPresetSmart": return de ? "Preset: SMART" : "Preset: SMART";
                case "ColumnPresetBackup": return de ? "Preset: Backup" : "Preset: backup";
                case "ColumnPresetMinimal": return de ? "Preset: Minimal" : "Preset: minimal";
                case "Edit": return de ? "Bearbeiten" : "Edit";
                case "DeleteProfile": return de ? "Profil loeschen" : "Delete profile";
                case "Present": return de ? "da" : "present";
                case "Absent": return de ? "abwesend" : "absent";
                case "About": return de ? "Info" : "About";
                case "NoCheckYet": return de ? "Noch keine Pruefung" : "No check yet";
                case "Ready": return de ? "Bereit" : "Ready";
                case "Settings": return de ? "Einstellungen" : "Settings";
                case "Interval": return de ? "Intervall" : "Interval";
                case "WarnGb": return de ? "Warnung unter freiem Speicher (GB)" : "Warn below free space (GB)";
                case "WarnPct": return de ? "Warnung unter freiem Anteil (%)" : "Warn below free space (%)";
                case "Active": return de ? "Aktiv" : "Active";
                case "StartWithWindows": return de ? "Mit Windows starten" : "Start with Windows";
                case "AutoEmpty": return de ? "Papierkorb bei Platzmangel leeren" : "Empty recycle bin on low space";
                case "ShowWarningsOnly": return de ? "Nur kritische Laufwerke anzeigen" : "Show critical drives only";
                case "ExcludeCloudDrives": return de ? "Cloud aus Summen/Warnungen" : "Exclude cloud from totals/warnings";
                case "DataFolder": return de ? "Datenordner" : "Data folder";
                case "MiniChart": return de ? "Mini-Grafik" : "Mini chart";
                case "CheckNow": return de ? "Jetzt pruefen" : "Check now";
                case "Save": return de ? "Speichern" : "Save";
                case "Cancel": return de ? "Abbrechen" : "Cancel";
                // Returns "Tray" without consulting the German flag, so both languages show the
                // same word. It is one of the few cases that skip the ternary.
                case "TrayArea": return "Tray";
                case "ShowWindow": return de ? "Fenster anzeigen" : "Show window";
                case "WarningSummary": return de ? "Warnungen anzeigen" : "Show warnings";
                case "WarningSummaryHover": return de ? "Öffnet alle aktuellen Warnungen mit Bewertung in einem Sammelfenster." : "Opens all current warnings with assessment in one summary window.";
                case "WarningAssessment": return de ? "Bewertung" : "Assessment";
                // {0:N0} formats a number with group separators and no decimals, using the culture
                // of the format call. With CurrentCulture, 1234 becomes "1,234 warning(s)" under
                // en-US and "1.234 Warnung(en)" under de-DE. The digit grouping therefore follows
                // the formatting culture, independently of the language chosen by the flag.
                case "WarningCountValue": return de ? "{0:N0} Warnung(en)" : "{0:N0} warning(s)";
                case "RecommendedAction": return de ? "Empfohlen" : "Recommended";
                case "Todo": return de ? "Todo" : "Todo";
                case "TipTodo": return de ? "Klick zeigt die fachlich passenden Aktionen zu dieser Warnung: Speicheranalyse, HDSentinel, externe Profile oder Topologie." : "Click shows the matching actions for this warning: space analysis, HDSentinel, external profiles or topology.";
                case "WarningActionSpace": return de ? "Speicher prüfen" : "Check space";
                case "WarningActionSmart": return de ? "SMART prüfen" : "Check SMART";
                case "WarningActionExternal": return de ? "Profil/Topologie prüfen" : "Check profile/topology";
                case "WarningActionCloud": return de ? "Cloud prüfen" : "Check cloud";
                case "WarningActionRecycle": return de ? "Papierkorb prüfen" : "Check recycle bin";
                case "WarningActionGeneral": return de ? "Prüfen" : "Review";
                case "TipWarningClose": return de ? "Schließt dieses Warnungsfenster." : "Closes this warning window.";
                case "TipWarningCopy": return de ? "Kopiert die aktuell gefilterten Warnungen als Text in die Zwischenablage." : "Copies the currently filtered warnings as text to the clipboard.";
                case "TipWarningAckClear": return de ? "Entfernt die Anerkennung der markierten Warnung; sie erscheint wieder normal." : "Clears the acknowledgement for the selected warning; it will show normally again.";
                // The 30-day period is fixed in both texts. Changing the acknowledgement length
                // elsewhere would leave this tooltip stating 30 days until it is edited as well.
                case "TipWarningAck30": return de ? "Blendet die markierte Warnung für 30 Tage als anerkannt ein, ohne sie zu löschen." : "Marks the selected warning as acknowledged for 30 days without deleting it.";
                case "Category": return de ? "Kategorie" : "Category";
                case "Assessment": return de ? "Bewertung" : "Assessment";
                case "Advice": return de ? "Empfehlung" : "Advice";
                case "OpenInBrowser": return de ? "Im Browser öffnen" : "Open in browser";
                case "CloudFolders": return de ? "Cloud-Ordner" : "Cloud folders";
                case "ShowMiniChart": return de ? "Mini-Grafik anzeigen" : "Show mini chart";
                case "RefreshShort": return de ? "Neu" : "New";
                case "CloudFoldersRefreshTip": return de ? "Cloud-Ordner neu erkennen. Es werden nur bekannte Quellen und direkte Ordner geprüft, keine rekursive Suche." : "Refresh cloud folder detection. Only known sources and direct folders are checked, no recursive scan.";
                case "CloudFoldersOpenTip": return de ? "Doppelklick öffnet die Cloud-Ordner-Tabelle in voller Breite. In der Vollansicht öffnet ein Doppelklick den Ordner." : "Double-click opens the cloud folder table at full width. In the full view, double-click opens the folder.";
                case "CloudFolderAddTip": return de ? "Cloud-Ordner manuell hinzufügen. Es wird nur der ausgewählte Ordner gemerkt, nicht rekursiv durchsucht." : "Add a cloud folder manually. Only the selected folder is remembered, not recursively scanned.";
                case "CloudProviderPrompt": return de ? "Provider für diesen Cloud-Ordner:" : "Provider for this cloud folder:";
                case "CloudProviderCorrect": return de ? "Provider korrigieren" : "Correct provider";
                case "TipCloudProviderCorrect": return de ? "Providernamen für diesen Ordner manuell korrigieren; die Korrektur wird gespeichert." : "Manually correct the provider name for this folder; the correction is saved.";
                case "CloudProviderOverrideClear": return de ? "Provider-Korrektur löschen" : "Clear provider correction";
                case "CloudFolderMeasureCache": return de ? "Cachegröße messen" : "Measure cache size";
                case "TipCloudFolderMeasureCache": return de ? "Misst die lokale Größe dieses Cloud-Ordners bewusst rekursiv mit Begrenzung. Das kann bei sehr großen Ordnern dauern." : "Deliberately measures this cloud folder's local size recursively with a limit. This can take time for very large folders.";
                case "CloudFolderMeasureConfirm": return de ? "Die lokale Cachegröße wird durch Lesen der Ordnerstruktur gemessen. Bei sehr großen Cloud-Ordnern kann das dauern. Jetzt starten?" : "The local cache size will be measured by reading the folder tree. This can take time for very large cloud folders. Start now?";
                case "CloudFolderMeasureRunning": return de ? "Cloud-Cache wird gemessen ..." : "Measuring cloud cache ...";
                // The prefix text matches, word for word, the opening of the full warning on the
                // next line in the same language. Editing one of them without the other makes the
                // two texts diverge.
                case "CloudProviderMissingWarningPrefix": return de ? "Cloud-Provider läuft nicht:" : "Cloud provider not running:";
                // In both languages the placeholders appear in reverse order: the second argument
                // {1} is written before the first argument {0}. Formatting with "X" and "Y" gives
                // "Cloud provider not running: Y for X." So the argument order does not follow
                // reading order.
                case "CloudProviderMissingWarning": return de ? "Cloud-Provider läuft nicht: {1} für {0}." : "Cloud provider not running: {1} for {0}.";
                case "CloudFolderRemoveManual": return de ? "Manuellen Cloud-Ordner entfernen" : "Remove manual cloud folder";
                case "CloudFolderLegend": return de ? "Legende: grau = historische/nicht installierte Spur, kursiv = Ordner fehlt." : "Legend: gray = historical/not installed trace, italic = folder missing.";
                case "CloudOnlySyncRoots": return de ? "Sync-Roots" : "Sync roots";
                case "CloudOnlySyncRootsHover": return de ? "Zeigt nur Einträge, die wahrscheinlich echte Synchronisationswurzeln oder Cloud-Laufwerke sind; reine Installations- und Altspuren werden ausgeblendet." : "Shows only entries that are likely real sync roots or cloud drives; pure installation and old traces are hidden.";
                case "CollapseSettings": return de ? "Einstellungen einklappen" : "Collapse settings";
                case "ExpandSettings": return de ? "Einstellungen anzeigen" : "Show settings";
                case "PartitionTable": return de ? "Partitionstabelle" : "Partition table";
                case "Language": return de ? "Sprache" : "Language";
                // Each language name is returned in its own language, whichever language is
                // active. The chooser therefore always shows "Deutsch" and "English", whatever the
                // current interface language is.
                case "German": return "Deutsch";
                case "English": return "English";
                case "RunningCheck": return de ? "Pruefung laeuft ..." : "Checking ...";
                // Takes three arguments: a drive, a position and a total. Formatting the German
                // text with "C:", 1 and 3 yields "Pruefe Laufwerk C: (1 von 3) ...". The English
                // text with the same arguments gives "Checking drive C: (1 of 3) ...".
                case "CheckingDrive": return de ? "Pruefe Laufwerk {0} ({1} von {2}) ..." : "Checking drive {0} ({1} of {2}) ...";
                case "UsedChartTitle": return de ? "Belegter Speicher pro Laufwerk" : "Used space per drive";
                case "DriveHistoryTitle": return de ? "Plattenentwicklung" : "Drive history";
                case "NoHistoryData": return de ? "Noch keine Verlaufsdaten fuer dieses Laufwerk." : "No history data for this drive yet.";
                case "UsedSpaceLine": return de ? "Belegter Speicher" : "Used space";
                case "OpenDriveInExplorer": return de ? "Doppelklick oeffnet das Laufwerk im Explorer" : "Double-click opens the drive in Explorer";
                case "RunningInTray": return de ? "Festplattenwarner laeuft im Tray weiter." : "Festplattenwarner keeps running in the tray.";
                case "PercentMode": return de ? "Prozentual" : "Percent";
                case "StorageMode": return de ? "Speicher" : "Storage";
                case "TotalTbShort": return de ? "Gesamt TB" : "Total TB";
                case "FreeTbShort": return de ? "Frei TB" : "Free TB";
                case "Sum": return de ? "Summe" : "Total";
                case "LegendExcluded": return de ? "Grau ausgeschlossen" : "Gray excluded";
                // The grey-note texts in this group each describe a kind of drive that is shown
                // but left out of totals and warnings. They carry no placeholders and state their
                // exclusions only as wording.
                case "MappedDriveNote": return de ? "Grau: gemappte Laufwerke werden angezeigt, aber nicht in Summen, Warnungen, Maximalwerten oder Prognosen beruecksichtigt." : "Gray: mapped drives are shown but excluded from totals, warnings, maximums and forecasts.";
                case "SpecialDriveNote": return de ? "Grau: CD/DVD, Disc, RAM, Diskette und Tape-Laufwerke werden angezeigt, aber nicht in Summen, Warnungen, Maximalwerten oder Prognosen beruecksichtigt." : "Gray: CD/DVD, disc, RAM, floppy and tape drives are shown but excluded from totals, warnings, maximums and forecasts.";
                case "IgnoredDriveNote": return de ? "Ignorierte Laufwerke werden grau angezeigt und nicht in Summen, Warnungen oder Prognosen beruecksichtigt." : "Ignored drives are shown in gray and excluded from totals, warnings and forecasts.";
                case "CloudDriveNote": return de ? "Grau: Cloud-Laufwerke werden angezeigt, aber nicht in Summen, Warnungen, Maximalwerten oder Prognosen beruecksichtigt." : "Gray: cloud drives are shown but excluded from totals, warnings, maximums and forecasts.";
                case "Forecast": return de ? "Prognose voll" : "Full forecast";
                case "ForecastNotFull": return de ? "wird nicht voll" : "will not fill";
                case "ForecastFullIn": return de ? "voll in" : "full in";
                case "ForecastNoData": return de ? "zu wenig Verlauf" : "not enough history";
                case "ForecastExcluded": return de ? "nicht berechnet" : "not calculated";
                case "ForecastToday": return de ? "heute" : "today";
                case "ForecastDays": return de ? "Tage" : "days";
                case "ForecastYears": return de ? "Jahre" : "years";
                case "IgnoreDrive": return de ? "Laufwerk ignorieren" : "Ignore drive";
                case "IncludeDrive": return de ? "Laufwerk wieder beruecksichtigen" : "Include drive again";
                case "ClearIgnoredDrives": return de ? "Ignorierte Laufwerke zuruecksetzen" : "Reset ignored drives";
                case "SetDriveThreshold": return de ? "Aktuelle Schwellen fuer dieses Laufwerk setzen" : "Set current thresholds for this drive";
                case "ClearDriveThreshold": return de ? "Laufwerksschwelle loeschen" : "Clear drive threshold";
                case "ClearDriveThresholds": return de ? "Alle Laufwerksschwellen loeschen" : "Clear all drive thresholds";
                case "DriveThresholdSet": return de ? "Eigene Laufwerksschwelle aktiv" : "Custom drive threshold active";
                case "DriveTypeOverride": return de ? "Laufwerkstyp festlegen" : "Set drive type";
                case "ConnectionOverride": return de ? "Anschluss korrigieren" : "Correct connection";
                case "ConnectionAuto": return de ? "Automatisch" : "Automatic";
                case "ConnectionLocal": return de ? "Lokal/intern" : "Local/internal";
                case "ConnectionNetwork": return de ? "Netzwerk" : "Network";
                case "DriveTypeAuto": return de ? "Automatisch erkennen" : "Auto detect";
                case "DriveTypeLocal": return de ? "Als lokal zaehlen" : "Treat as local";
                case "DriveTypeMapped": return de ? "Als gemappt markieren" : "Mark as mapped";
                case "DriveTypeCdDvd": return de ? "Als CD/DVD markieren" : "Mark as CD/DVD";
                case "DriveTypeRam": return de ? "Als RAM markieren" : "Mark as RAM";
                case "DriveTypeDiskette": return de ? "Als Diskette markieren" : "Mark as floppy";
                case "DriveTypeTape": return de ? "Als Tape markieren" : "Mark as tape";
                case "IdentifyDrive": return de ? "Laufwerk per Lesemuster identifizieren" : "Identify drive by read pattern";
                case "StopIdentifyDrive": return de ? "Lesemuster stoppen" : "Stop read pattern";
                // The started text takes the drive as {0}. The finished text also takes a count as
                // {1:N0}, so 12345 becomes "12,345 read pulses" under en-US formatting. The texts
                // state that the pattern only reads; that guarantee lies outside this class.
                case "IdentifyDriveStarted": return de ? "Lesemuster auf {0} gestartet. Es wird nur gelesen, nichts geschrieben." : "Read pattern started on {0}. It only reads; it does not write.";
                case "IdentifyDriveFinished": return de ? "Lesemuster auf {0} beendet ({1:N0} Leseimpulse)." : "Read pattern on {0} finished ({1:N0} read pulses).";
                case "IdentifyDriveStopped": return de ? "Lesemuster gestoppt." : "Read pattern stopped.";
                case "IdentifyDriveFailed": return de ? "Auf diesem Laufwerk wurden keine geeigneten lesbaren Dateien gefunden oder der Zugriff wurde verweigert." : "No suitable readable files were found on this drive, or access was denied.";
                case "SmartMapping": return de ? "SMART-Zuordnung" : "SMART mapping";
                case "SmartMappingAuto": return de ? "Automatisch zuordnen" : "Automatic mapping";
                case "ClearSmartMapping": return de ? "SMART-Zuordnung loeschen" : "Clear SMART mapping";
                // Two placeholders fill in the mapping: {0} is the partition side and {1} is the
                // device it is mapped to. Both languages use the same order, so one argument list
                // works for either language.
                case "SmartMappingSaved": return de ? "{0} ist jetzt {1} zugeordnet." : "{0} is now mapped to {1}.";
                case "LearnSmartMappingQuestion": return de ? "Soll Festplattenwarner fuer {0} jetzt lernen, welches SMART-Geraet zum Lesemuster gehoert?" : "Should Festplattenwarner now learn which SMART device belongs to the read pattern for {0}?";
                case "SelectSmartDevice": return de ? "Welches SMART-Geraet gehoert zu {0}?" : "Which SMART device belongs to {0}?";
                case "ExternalMissingSummary": return de ? "Externe abwesend: {0}." : "External absent: {0}.";
                case "ExternalMissingWarning": return de ? "Externes Laufwerk fehlt: {0}." : "External drive missing: {0}.";
                // Takes three arguments: a drive name and two whole-number day counts, the last
                // two formatted with N0. With "E:", 12 and 7, the English text reads "Backup drive
                // missing: E: for 12 days (warning from 7 days)."
                case "ExternalBackupMissingWarning": return de ? "Backup-Laufwerk fehlt: {0} seit {1:N0} Tagen (Warnung ab {2:N0} Tagen)." : "Backup drive missing: {0} for {1:N0} days (warning from {2:N0} days).";
                // Here {1} has no format specifier and is inserted as text, while {2:N0} is the
                // overdue day count. With "E:", "weekly" and 3, the English text gives "Backup
                // drive missing: E:. Schedule weekly, overdue for 3 days."
                case "ExternalBackupMissingScheduleWarning": return de ? "Backup-Laufwerk fehlt: {0}. Plan {1}, ueberfaellig seit {2:N0} Tagen." : "Backup drive missing: {0}. Schedule {1}, overdue for {2:N0} days.";
                // {0} is the drive as it was known and {1} is its current appearance. With "E:"
                // and "F:", the text gives "External drive E: now appears as F:".
                case "ExternalLetterChangedWarning": return de ? "Externes Laufwerk {0} erscheint jetzt als {1}." : "External drive {0} now appears as {1}.";
                case "ExternalPortChangedWarning": return de ? "Externes Laufwerk {0} wurde an anderem Port/Gehauese erkannt: {1}." : "External drive {0} was detected on another port/enclosure: {1}.";
                case "ExternalConnectedNotice": return de ? "Externes Laufwerk angeschlossen: {0}" : "External drive connected: {0}";
                case "ExternalDisconnectedNotice": return de ? "Externes Laufwerk abgemeldet: {0}" : "External drive disconnected: {0}";
                case "SmartWarnings": return de ? "SMART/Temperatur-Warnungen" : "SMART/temperature warnings";
                case "SmartWarningTitle": return de ? "SMART/Temperatur" : "SMART/temperature";
                case "ForecastSortDays": return de ? "Sortwert Tage" : "Sort days";
                case "ForecastStable": return de ? "stabil" : "stable";
                case "ForecastNoisy": return de ? "rauschig" : "noisy";
                case "ForecastWeak": return de ? "schwach" : "weak";
                case "ExportHistory": return de ? "Verlauf exportieren" : "Export history";
                case "NoHistoryDataAny": return de ? "Noch keine Verlaufsdaten vorhanden." : "No history data yet.";
                case "MappedStatus": return de ? "Gemappt" : "Mapped";
                case "IgnoredStatus": return de ? "Ignoriert" : "Ignored";
                case "SpecialStatus": return de ? "Ausgeschlossen" : "Excluded";
                case "HistoryScaleFull": return de ? "Gesamtskala" : "full scale";
                case "HistoryScaleWarning": return de ? "Warnskala" : "warning scale";
                case "WarningLine": return de ? "Warngrenze" : "warning limit";
                case "NoReadyDrives": return de ? "Keine bereitstehenden Laufwerke gefunden." : "No ready drives found.";
                case "AsOf": return de ? "Stand" : "As of";
                case "WarningUnder": return de ? "Warnung unter" : "Warning below";
                case "EverythingOk": return de ? "Alles OK" : "All OK";
                case "Warnings": return de ? "Warnung(en)" : "warning(s)";
                case "RecycleBin": return de ? "Papierkorb" : "Recycle bin";
                case "TotalRecycleBin": return de ? "Papierkorb gesamt" : "Total recycle bin";
                case "LastCheck": return de ? "letzte Pruefung" : "last check";
                case "NextCheck": return de ? "Naechste Pruefung" : "Next check";
                case "Paused": return de ? "Automatische Pruefung pausiert" : "Automatic check paused";
                case "ConfirmAutoEmpty": return de ? "Diese Option leert den Papierkorb automatisch, wenn Platzmangel erkannt wird. Aktivieren?" : "This option automatically empties the recycle bin when low space is detected. Enable it?";
                case "NoTableData": return de ? "Noch keine Pruefdaten vorhanden." : "No check data yet.";
                case "NoChartData": return de ? "Noch keine Grafikdaten vorhanden." : "No chart data yet.";
                case "CheckFailed": return de ? "Pruefung fehlgeschlagen. Details stehen im Protokoll." : "Check failed. Details are in the log.";
                case "AlreadyRunning": return de ? "Festplattenwarner laeuft bereits im Tray." : "Festplattenwarner is already running in the tray.";
                case "NoWarning": return de ? "Keine Warnung." : "No warning.";
                case "WarningPlural": return de ? "Warnungen:" : "Warnings:";
                case "WarningStatus": return de ? "Warnung" : "Warning";
                // For this key the English text is "Drive", not "Partition", while the German
                // keeps "Partition". Lookups go by key, so a caller still asks for "Partition" and
                // gets "Drive" in English.
                case "Partition": return de ? "Partition" : "Drive";
                case "LastDrive": return de ? "Letztes Laufwerk" : "Last drive";
                case "CurrentDrive": return de ? "Aktuelles Laufwerk" : "Current drive";
                case "Type": return de ? "Typ" : "Type";
                case "TotalGb": return de ? "Gesamt GB" : "Total GB";
                case "FreeGb": return de ? "Frei GB" : "Free GB";
                case "FreePct": return de ? "Frei %" : "Free %";
                case "UsedGb": return de ? "Belegt GB" : "Used GB";
                case "UsedPct": return de ? "Belegt %" : "Used %";
                // An embedded CR LF splits these column headers over two lines, such as "Papier-"
                // over "korb GB" and "Recycle" over "GB". This only produces a two-line header
                // where the text is displayed with line breaks honoured.
                case "RecycleGb": return de ? "Papier-\r\nkorb GB" : "Recycle\r\nGB";
                case "Objects": return de ? "Papier-\r\nObjekte" : "Recycle\r\nitems";
                case "PhysicalDisk": return de ? "Platte" : "Disk";
                case "Connection": return de ? "Anschluß" : "Connection";
                case "Port": return de ? "Port" : "Port";
                case "CloudProvider": return de ? "Provider" : "Provider";
                case "CloudProviderProcess": return de ? "Provider-Prozess" : "Provider process";
                case "CloudFolder": return de ? "Ordner" : "Folder";
                case "CloudSource": return de ? "Quelle" : "Source";
                case "Installed": return de ? "Installiert" : "Installed";
                case "Historical": return de ? "Historisch" : "Historical";
                case "FolderExists": return de ? "Ordner" : "Folder";
                case "LocalCache": return de ? "Lokaler Cache" : "Local cache";
                case "LastPort": return de ? "Letzter Port" : "Last port";
                case "StableKey": return de ? "Stabiler Schluessel" : "Stable key";
                // The connection words are returned in lower case in both languages. The cloud
                // entry further down is the same word in both languages, so it skips the flag.
                case "InternalConnection": return de ? "intern" : "internal";
                case "ExternalConnection": return de ? "extern" : "external";
                case "CloudConnection": return "Cloud";
                case "UnknownConnection": return de ? "unbekannt" : "unknown";
                case "SmartHealth": return "SMART";
                case "SmartTemp": return de ? "Temp" : "Temp";
                case "SmartRisk": return de ? "Risiko" : "Risk";
                case "SmartChange": return de ? "Aenderung" : "Change";
                // This note explains that a 0 in an error counter usually means no reported
                // errors, while an empty cell means no value was delivered or no disk mapping was
                // found. These are two distinct states that the wording keeps apart.
                case "SmartValueNote": return de ? "Hinweis: 0 bei Fehlerzählern bedeutet normalerweise keine gemeldeten Fehler. Leere Felder bedeuten, dass HDSentinel/smartctl keinen Wert geliefert hat oder die Plattenzuordnung fehlt." : "Note: 0 for error counters usually means no reported errors. Empty fields mean HDSentinel/smartctl did not provide a value or the disk mapping is missing.";
                case "MappingTrust": return de ? "Zuordnung" : "Mapping";
                case "MappingManual": return de ? "manuell" : "manual";
                case "MappingLearned": return de ? "gelernt" : "learned";
                case "MappingAuto": return de ? "auto" : "auto";
                case "MappingWeak": return de ? "schwach" : "weak";
                case "MappingUncertain": return de ? "unsicher" : "uncertain";
                case "MappingAutoTip": return de ? "SMART wurde automatisch ueber Windows Disk # zugeordnet." : "SMART was automatically mapped by Windows Disk #.";
                case "MappingWeakTip": return de ? "SMART wurde nur ueber Modell/Text angenaehert zugeordnet." : "SMART was matched only by model/text similarity.";
                case "MappingUncertainTip": return de ? "Fuer diese Partition wurde keine sichere SMART-Zuordnung gefunden." : "No reliable SMART mapping was found for this partition.";
                case "Status": return de ? "Status" : "Status";
                case "ScanMs": return de ? "Scan ms" : "Scan ms";
                case "TipDrive": return de ? "Laufwerksbuchstabe. Klick zeigt die Plattenentwicklung, Hover zeigt eine Vorschau, Doppelklick oeffnet das Laufwerk im Explorer." : "Drive letter. Click shows drive history, hover previews it, double-click opens the drive in Explorer.";
                case "TipName": return de ? "Name des Laufwerks. Klick zeigt die Plattenentwicklung, Hover zeigt eine Vorschau, Doppelklick oeffnet das Laufwerk im Explorer." : "Drive name. Click shows drive history, hover previews it, double-click opens the drive in Explorer.";
                case "TipType": return de ? "Dateisystem oder Laufwerkstyp." : "File system or drive type.";
                case "TipTotal": return de ? "Gesamtkapazitaet des Laufwerks in GB." : "Total drive capacity in GB.";
                case "TipFree": return de ? "Aktuell freier Speicher in GB." : "Currently free space in GB.";
                case "TipFreePct": return de ? "Aktuell freier Anteil am Laufwerk." : "Current free percentage of the drive.";
                case "TipRecycle": return de ? "Speicherplatz im Papierkorb dieses Laufwerks in GB." : "Recycle bin space on this drive in GB.";
                case "TipRecycleItems": return de ? "Anzahl der Dateien und Ordner im Papierkorb dieses Laufwerks." : "Number of files and folders in this drive's recycle bin.";
                case "TipPhysicalDisk": return de ? "Physisches Laufwerk laut Windows-WMI-Zuordnung. Leer, wenn Windows keine sichere Zuordnung liefert." : "Physical disk from Windows WMI mapping. Empty when Windows does not provide a safe mapping.";
                case "TipConnection": return de ? "Anschluß laut SMART-Quelle, Windows-WMI oder Cloud-Laufwerkserkennung. Zeigt gemeldete Bus-/Adaptertypen wie SATA, USB, UASP, SCSI, SAS, NVMe oder IDE, erkennt Cloud-Laufwerke und markiert intern/extern, wenn erkennbar." : "Connection from SMART source, Windows WMI or cloud drive detection. Shows reported bus/adapter types such as SATA, USB, UASP, SCSI, SAS, NVMe or IDE, detects cloud drives and marks internal/external when detectable.";
                case "TipPort": return de ? "Kurzer Port- oder Gehaeusehinweis aus SMART, HDSentinel oder Windows-PNP-ID. Hilft, gleiche USB-Gehaeuse zu unterscheiden." : "Short port or enclosure hint from SMART, HDSentinel or Windows PNP ID. Helps distinguish identical USB enclosures.";
                case "TipSmartHealth": return de ? "SMART-Health aus der aktuell funktionierenden Quelle, bevorzugt HDSentinel WMI. 0 bei Fehlerzählern ist normalerweise gut; leere Felder bedeuten fehlende Quellwerte." : "SMART health from the currently working source, preferably HDSentinel WMI. 0 for error counters is usually good; empty fields mean missing source values.";
                case "TipSmartTemp": return de ? "Aktuelle SMART-Temperatur in Celsius." : "Current SMART temperature in Celsius.";
                // The maximum points this tooltip lists add up to 288: 40, 35, 30, 35, 22, 35, 10,
                // 20, 35, 18 and 8. That total is why the text states the sum is capped at 100 to
                // stay within 0 to 100. The scoring itself is not computed here.
                case "TipSmartRisk": return de ? "SMART-Risiko 0-100: Health-Verlust bis 40 Punkte, Temperatur bis 35, Pending 30, Uncorrectable 35, Reallocated 22, Media 35, CRC 10, Wear 20, Available Spare 35, Betriebsstunden bis 18, Einschaltungen 8. Summe wird bei 100 gedeckelt; Warnung ab eingestelltem Grenzwert." : "SMART risk 0-100: health loss up to 40 points, temperature up to 35, pending 30, uncorrectable 35, reallocated 22, media 35, CRC 10, wear 20, available spare 35, power-on hours up to 18, power cycles 8. The sum is capped at 100; warning starts at the configured threshold.";
                case "TipSmartChange": return de ? "Neue SMART-Aenderungen seit dem vorherigen gespeicherten Wert, z.B. Health-Abfall, Temperatursprung oder gestiegene Fehlerzaehler." : "New SMART changes since the previous stored value, such as health drop, temperature jump or increased error counters.";
                case "TipMappingTrust": return de ? "Zeigt, wie sicher die SMART-Zuordnung zur Partition ist: manuell, gelernt, automatisch oder unsicher." : "Shows how reliable the SMART mapping is for this partition: manual, learned, automatic or uncertain.";
                case "TipStatus": return de ? "OK, Warnung, ignoriert oder grauer ausgeschlossener Laufwerkstyp. Graue Laufwerke zaehlen nicht fuer Summen, Warnungen und Prognosen." : "OK, warning, ignored or gray excluded drive type. Gray drives are excluded from totals, warnings and forecasts.";
                case "TipScanMs": return de ? "Dauer der letzten Speicherplatzpruefung dieses Laufwerks in Millisekunden. Hohe Werte weisen auf langsame, schlafende, Netzwerk- oder Cloud-Laufwerke hin." : "Duration of the last free-space check for this drive in milliseconds. High values can indicate slow, sleeping, network or cloud drives.";
                // Describes the forecast as a linear regression over free-space history. This
                // class performs no calculation; the text only has to agree with whatever computes
                // the forecast column.
                case "TipForecast": return de ? "Lineare Regression ueber den Verlauf des freien Speichers. Zeigt, wann das Laufwerk bei aktuellem Trend voll wird, oder dass es nicht voll wird." : "Linear regression over free-space history. Shows when the drive will fill at the current trend, or that it will not fill.";
                case "TipShowWarningsOnly": return de ? "Reduziert nur die Tabelle auf Laufwerke mit aktiver Warnung; die Grafik bleibt der Gesamtueberblick." : "Filters only the table to drives with active warnings; the chart remains the full overview.";
                case "TipExcludeCloudDrives": return de ? "Cloud-Laufwerke bleiben sichtbar, werden aber optional nicht fuer Summen, Warnungen, Maximalwerte und Prognosen beruecksichtigt." : "Cloud drives remain visible, but can be excluded from totals, warnings, maxima and forecasts.";
                case "TipCloudProvider": return de ? "Erkannter Cloud-Anbieter aus Registry, Umgebung, Konfiguration, typischem Ordnernamen, Cloud-Laufwerk oder Reparse-Ordner." : "Detected cloud provider from registry, environment, configuration, known folder name, cloud drive or reparse folder.";
                case "TipCloudFolder": return de ? "Cloud-Sync-Root oder gemappter Cloud-Ordner. Die Erkennung liest den Ordner nicht rekursiv." : "Cloud sync root or mapped cloud folder. Detection does not recursively read the folder.";
                case "TipCloudSource": return de ? "Quelle der Erkennung, z.B. Registry, Umgebungsvariable, Provider-Konfiguration, bekannter Ordner, Cloud-Laufwerk oder Reparse Point." : "Detection source, such as registry, environment variable, provider configuration, known folder, cloud drive or reparse point.";
                case "TipCloudType": return de ? "Sync-Ordner oder Reparse/Junction. Beides wird getrennt von Laufwerksbuchstaben angezeigt." : "Sync folder or reparse/junction. Both are shown separately from drive letters.";
                case "TipCloudFolderStatus": return de ? "Status des Ordners und welcher passende Provider-Prozess läuft. Cloud-Ordner werden nie in Laufwerkswarnungen eingerechnet." : "Folder status and which matching provider process is running. Cloud folders are never counted in drive warnings.";
                case "TipCloudProviderProcess": return de ? "Laufende Prozesse des erkannten Providers mit Pfad und Version, soweit Windows diese Informationen freigibt." : "Running processes of the detected provider with path and version where Windows allows reading them.";
                case "TipCloudInstalled": return de ? "Ja bedeutet: installierte Software, AppData-Spur oder laufender Prozess wurde gefunden. Nein bedeutet: keine aktuelle Installation nach sparsamer Prüfung." : "Yes means installed software, AppData trace or running process was found. No means no current installation in the lightweight check.";
                case "TipCloudHistorical": return de ? "Historische Registry- oder Shell-Spur. Solche Einträge können von früher installierter Cloud-Software stammen." : "Historical registry or shell trace. These entries can come from previously installed cloud software.";
                case "TipCloudFolderExists": return de ? "Ja bedeutet: der angegebene Ordnerpfad existiert. Nein bedeutet: Registry-/Software-Spur ohne vorhandenen Ordner oder fehlender Ordner." : "Yes means the folder path exists. No means registry/software trace without an existing folder or a missing folder.";
                case "TipLocalCache": return de ? "Lokaler Cache wird nur auf Wunsch per Rechtsklick gemessen. Die Messung liest rekursiv Dateigrößen genau in dem angezeigten Cloud-Ordner; der konkrete Pfad steht im Zell-Hover." : "Local cache is measured only on request by right-click. The measurement recursively reads file sizes exactly in the shown cloud folder; the exact path is in the cell tooltip.";
                case "TipCloudLastCheck": return de ? "Zeitpunkt der letzten sparsamen Cloud-Ordner-Erkennung." : "Time of the last lightweight cloud folder detection.";
                case "ShowAllColumns": return de ? "Alle Spalten anzeigen" : "Show all columns";
                case "TipShowAllColumns": return de ? "Blendet alle Spalten dieser Tabelle wieder ein." : "Shows all columns of this table again.";
                case "AutoSizeThisColumn": return de ? "Diese Spalte nach Inhalt ausrichten" : "Auto-size this column";
                case "AutoSizeAllColumns": return de ? "Alle Spalten nach Inhalt ausrichten" : "Auto-size all columns";
                case "DiskAnalyzerSources": return de ? "Analyse-Tools" : "Analysis tools";
                case "DiskAnalyzerSourcesHover": return de ? "Zeigt, welche Speicheranalyse-Programme erkannt wurden und aus welcher Quelle der Pfad stammt." : "Shows which disk analysis programs were detected and where each path came from.";
                case "Found": return de ? "Gefunden" : "Found";
                case "Executable": return de ? "Programmdatei" : "Executable";
                case "Source": return de ? "Quelle" : "Source";
                case "Arguments": return de ? "Argumente" : "Arguments";
                case "LastTest": return de ? "Letzter Test" : "Last test";
                case "Yes": return de ? "Ja" : "Yes";
                case "No": return de ? "Nein" : "No";
                case "TipAutoSizeThisColumn": return de ? "Passt die gewählte Spaltenbreite an Titel und Werte an und speichert sie." : "Fits the selected column to header and values and saves it.";
                case "TipAutoSizeAllColumns": return de ? "Passt alle sichtbaren Spalten an Titel und Werte an und speichert die Breiten." : "Fits all visible columns to headers and values and saves the widths.";
                case "ExportSelfTest": return de ? "Export prüfen" : "Check exports";
                case "ExportSelfTestHover": return de ? "Prüft die automatisch geschriebenen JSON- und CSV-Snapshots auf Vorhandensein und grobe Lesbarkeit." : "Checks automatically written JSON and CSV snapshots for presence and basic readability.";
                // The self-test texts carry no placeholders, and the success text states that all
                // snapshot files were found. This method returns that wording whatever result is
                // actually reached, so the caller decides when to show it.
                case "ExportSelfTestOk": return de ? "Export-Selbsttest OK. Alle Snapshot-Dateien sind vorhanden und grob lesbar." : "Export self-test OK. All snapshot files are present and basically readable.";
                case "TipPinnedPreview": return de ? "Anheften" : "Pin";
                case "TipUnpinnedPreview": return de ? "Loesen" : "Unpin";
                // Any key without a case is returned unchanged: T("en", "Nope") gives "Nope", so a
                // misspelled key shows its own name instead of throwing. A null key matches no
                // string case label and also lands here, so the method then returns null.
                default: return key;
            }
        }
    }
}
