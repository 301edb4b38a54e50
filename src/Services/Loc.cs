/*
 * Turns string keys into English or Russian user-facing text, with the choice held in one static
 * flag, Russian. Init sets that flag from a setting value. T then reads the pair for a key from
 * the static table S and returns the side that matches the flag, F formats that text with
 * arguments, and Error maps a core error kind onto an "err_" key. TExtension passes markup keys
 * through the same T, so XAML and code resolve text identically. Init should run before the first
 * window or message is built: Russian starts false, and text already handed out is a plain string
 * that is never refreshed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Markup;

namespace Kerosine.Services;

/// <summary>
/// Two languages, English and Russian, decided once at start-up.
///
/// Everything user-facing goes through <see cref="T"/>, so there is no
/// per-string "if (ru) ...": adding a string is one line here plus the call
/// site. XAML uses the <see cref="TExtension"/> markup instead of {Binding},
/// because the language does not change while the app runs.
///
/// Errors are localized by their core key (<c>err_*</c>), never shown as the
/// core's English message — see <see cref="Error"/>.
/// </summary>
public static class Loc
{
    /// <summary>Whether the active language is Russian.</summary>
    public static bool Russian { get; private set; }

    /// <summary>
    /// Only the exact values "ru" and "en" force a language. Every other value, for example an
    /// empty string, "RU" or "ru-RU", defers to the operating system, because the switch compares
    /// whole strings and is case-sensitive. The method reads no other state and returns nothing, so
    /// it can run before any window exists. Calling it again simply overwrites the flag, but
    /// strings that T has already returned keep the earlier language.
    /// </summary>
    public static void Init(string setting)
    {
        // The fallback reads CurrentUICulture, which is the display language and not the
        // regional-format culture. Its two-letter name for "ru-RU" is "ru", so a Russian Windows
        // UI gives Russian. Any other display language gives English, including a related one such
        // as Ukrainian ("uk").
        Russian = setting switch
        {
            "ru" => true,
            "en" => false,
            _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru",
        };
    }

    /// <summary>
    /// Looks the key up with the dictionary's default comparison, which is ordinal and
    /// case-sensitive, and then picks Ru or En from the tuple by the current flag. Init affects
    /// only which side of the pair is chosen, not the lookup itself. An unknown key is returned
    /// unchanged instead of throwing, so a missing entry shows on screen as its raw key. With
    /// Russian set, T("nav_home") gives "Главная", while T("nav_homee") gives "nav_homee".
    /// </summary>
    public static string T(string key) =>
        S.TryGetValue(key, out var t) ? (Russian ? t.Ru : t.En) : key;

    /// <summary>
    /// Translates first and then passes the template to string.Format, so the placeholders live in
    /// the table and each language can place them where its grammar needs them. F("imported", 3, 1)
    /// gives "Imported: 3 new, 1 updated" in English and "Импортировано: новых 3, обновлено 1" in
    /// Russian. Arguments are formatted with the current culture. A template with more placeholders
    /// than supplied arguments makes string.Format throw FormatException. An unknown key is itself
    /// used as the format string.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>
    /// Localize an error by its kind, falling back to a generic message when
    /// the kind has no translation.
    /// </summary>
    public static string Error(string kind) =>
        S.ContainsKey("err_" + kind) ? T("err_" + kind) : T("err_generic");

    /// <summary>
    /// Maps each key to an (En, Ru) pair. Because the initializer uses indexer assignment, a
    /// repeated key does not throw when the class is first touched: the later entry silently
    /// replaces the earlier one. Entries containing {0} or {1} are templates meant for F; read
    /// through T, they show their braces literally. Error appends a core error kind to "err_", so
    /// each new kind needs its own entry in the err_ block to get specific text. Different keys may
    /// share text, as the empty and parse subscription errors do.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ru)> S = new()
    {
        // navigation
        ["nav_home"] = ("Home", "Главная"),
        ["nav_servers"] = ("Servers", "Серверы"),
        ["nav_subs"] = ("Subscriptions", "Подписки"),
        ["nav_split"] = ("Split tunneling", "Раздельный VPN"),
        ["nav_settings"] = ("Settings", "Настройки"),
        ["nav_logs"] = ("Logs", "Логи"),
        ["nav_about"] = ("About", "О программе"),

        // status
        ["state_loading"] = ("Loading…", "Загрузка…"),
        ["state_disconnected"] = ("Disconnected", "Отключено"),
        ["state_connecting"] = ("Connecting…", "Подключение…"),
        ["state_connected"] = ("Connected", "Подключено"),
        ["state_reconnecting"] = ("Reconnecting…", "Переподключение…"),
        ["state_disconnecting"] = ("Disconnecting…", "Отключение…"),
        ["state_error"] = ("Error", "Ошибка"),
        ["connect"] = ("Connect", "Подключить"),
        ["disconnect"] = ("Disconnect", "Отключить"),
        ["mode_full"] = ("FULL VPN", "ПОЛНЫЙ VPN"),
        ["mode_split"] = ("SPLIT · {0} RULE(S)", "РАЗДЕЛЬНЫЙ · ПРАВИЛ: {0}"),
        ["mode_inactive"] = ("not active", "не активен"),
        ["server"] = ("SERVER", "СЕРВЕР"),
        ["no_server"] = ("No server — add one on the Servers page", "Нет сервера — добавьте на странице «Серверы»"),
        ["download"] = ("DOWNLOAD", "ЗАГРУЗКА"),
        ["upload"] = ("UPLOAD", "ОТДАЧА"),
        ["duration"] = ("CONNECTED FOR", "ВРЕМЯ"),
        ["latency"] = ("LATENCY", "ЗАДЕРЖКА"),
        ["received"] = ("RECEIVED", "ПОЛУЧЕНО"),
        ["sent"] = ("SENT", "ОТПРАВЛЕНО"),
        ["direct"] = ("DIRECT (not via VPN)", "НАПРЯМУЮ (мимо VPN)"),
        ["reconnecting_hint"] = (
            "The server stopped responding. The tunnel stays up so traffic does not leak around the VPN; retrying…",
            "Сервер перестал отвечать. Туннель остаётся поднятым, чтобы трафик не уходил мимо VPN; повторяем попытки…"),
        ["applying"] = ("Applying routing rules — the tunnel is being re-created…", "Применение правил — туннель пересоздаётся…"),

        // servers
        ["paste"] = ("Import from clipboard", "Импорт из буфера"),
        ["import_file"] = ("Import file…", "Импорт файла…"),
        ["add_link"] = ("Add link", "Добавить ссылку"),
        ["add_sub"] = ("Add subscription", "Добавить подписку"),
        ["update_all"] = ("Update all", "Обновить все"),
        ["update"] = ("Update", "Обновить"),
        ["delete"] = ("Delete", "Удалить"),
        ["rename"] = ("Rename", "Переименовать"),
        ["select"] = ("Use this server", "Использовать"),
        ["save"] = ("Save", "Сохранить"),
        ["cancel"] = ("Cancel", "Отмена"),
        ["name_optional"] = ("Name (optional)", "Название (необязательно)"),
        ["link_hint"] = ("vless:// vmess:// trojan:// ss:// hy2:// tuic:// link, or a subscription URL",
                         "Ссылка vless:// vmess:// trojan:// ss:// hy2:// tuic:// или URL подписки"),
        ["no_servers"] = ("No servers yet. Kerosine has no servers of its own — import your own configuration.",
                          "Серверов пока нет. У Kerosine нет своих серверов — импортируйте свою конфигурацию."),
        ["manual"] = ("Manual", "Вручную"),
        ["imported"] = ("Imported: {0} new, {1} updated", "Импортировано: новых {0}, обновлено {1}"),
        ["rejected"] = ("{0} entries rejected, e.g.: {1}", "Отклонено: {0}, например: {1}"),
        ["sub_added"] = ("Subscription “{0}”: {1} servers", "Подписка «{0}»: серверов {1}"),
        ["subs_all"] = ("Updated: {0}, failed: {1}", "Обновлено: {0}, ошибок: {1}"),
        ["sub_meta"] = ("{0} servers · updated {1}", "Серверов: {0} · обновлено {1}"),
        ["sub_never"] = ("Never updated", "Ещё не обновлялась"),
        ["sub_traffic"] = ("Traffic {0} of {1}", "Трафик {0} из {1}"),
        ["sub_expires"] = ("Expires {0}", "Истекает {0}"),
        ["sub_error"] = ("Last update failed: {0}", "Ошибка обновления: {0}"),
        ["sub_interval"] = ("Auto-update (hours, 0 = off)", "Автообновление (часов, 0 = выкл.)"),
        ["sub_privacy"] = ("Stored encrypted (Windows DPAPI) and only sent to its own server.",
                           "Хранится зашифрованно (Windows DPAPI) и отправляется только на свой сервер."),

        // split tunneling
        ["split_title"] = ("Split Tunneling — Раздельный VPN", "Split Tunneling — Раздельный VPN"),
        ["split_on"] = ("On: only the selected applications use the VPN; everything else connects directly.",
                        "Вкл.: через VPN только выбранные приложения, остальные — напрямую."),
        ["split_off"] = ("Off: all applications use the VPN (full tunnel). The list below is kept but ignored.",
                         "Выкл.: все приложения через VPN (полный туннель). Список ниже сохранён, но не используется."),
        ["split_enable"] = ("Enable split tunneling", "Включить раздельный VPN"),
        ["split_dns"] = ("Resolve DNS of all apps through the VPN (prevents DNS leaks of selected apps)",
                         "DNS всех приложений через VPN (исключает DNS-утечки выбранных приложений)"),
        ["split_dns_note"] = ("Windows resolves names in the shared DNS Client service, so a DNS query cannot be attributed to the app that asked for it.",
                              "Windows разрешает имена в общей службе DNS-клиента, поэтому DNS-запрос нельзя отнести к конкретному приложению."),
        ["split_empty"] = ("No applications selected. Connecting will ask what to do — Kerosine never silently switches to a full tunnel.",
                           "Приложения не выбраны. При подключении Kerosine спросит, что делать, и не включит полный туннель без вашего решения."),
        ["split_rules"] = ("Applications that use the VPN", "Приложения, использующие VPN"),
        ["add_installed"] = ("Add installed app…", "Добавить установленное…"),
        ["add_running"] = ("Add running app…", "Добавить запущенное…"),
        ["browse_exe"] = ("Browse .exe…", "Выбрать .exe…"),
        ["add_by_name"] = ("Add by file name", "Добавить по имени файла"),
        ["match_folder"] = ("folder", "папка"),
        ["match_path"] = ("exact file", "файл"),
        ["match_name"] = ("file name", "имя файла"),
        ["remove"] = ("Remove", "Убрать"),
        ["clear"] = ("Clear", "Очистить"),
        ["select_all"] = ("Select all", "Выбрать все"),
        ["search"] = ("Search…", "Поиск…"),
        ["add_selected"] = ("Add selected", "Добавить выбранные"),
        ["apply_now"] = ("Save and apply", "Сохранить и применить"),
        ["saved"] = ("Saved", "Сохранено"),
        ["policy"] = ("Active routing policy", "Действующая политика маршрутизации"),
        ["policy_none"] = ("VPN is not connected.", "VPN не подключён."),
        ["split_empty_q"] = (
            "Split tunneling is enabled but no application is selected, so nothing would use the VPN.\n\n" +
            "Yes — turn split tunneling off and protect all traffic (full VPN).\n" +
            "No — choose applications first.",
            "Раздельный VPN включён, но не выбрано ни одного приложения — через VPN ничего не пойдёт.\n\n" +
            "Да — выключить раздельный режим и защитить весь трафик (полный VPN).\n" +
            "Нет — сначала выбрать приложения."),

        // settings
        ["routing"] = ("Routing", "Маршрутизация"),
        ["remote_dns"] = ("DNS server through VPN", "DNS-сервер через VPN"),
        ["remote_dns_hint"] = ("e.g. https://1.1.1.1/dns-query, tls://8.8.8.8, udp://9.9.9.9",
                               "например https://1.1.1.1/dns-query, tls://8.8.8.8, udp://9.9.9.9"),
        ["ipv6"] = ("IPv6 through VPN (when off, DNS returns IPv4 only; IPv6 is still captured, so it cannot leak)",
                    "IPv6 через VPN (если выкл., DNS отдаёт только IPv4; IPv6 всё равно перехватывается и не утекает)"),
        ["bypass_lan"] = ("Bypass local network (printers, router, NAS)", "Локальная сеть напрямую (принтеры, роутер, NAS)"),
        ["connection"] = ("Connection", "Подключение"),
        ["auto_reconnect"] = ("Reconnect on failure (keep the tunnel up while retrying)",
                              "Переподключение при сбое (туннель остаётся во время попыток)"),
        ["auto_connect"] = ("Connect when Kerosine starts", "Подключаться при запуске Kerosine"),
        ["start_windows"] = ("Start Kerosine with Windows", "Запускать Kerosine вместе с Windows"),
        ["auto_update_subs"] = ("Update subscriptions automatically", "Автоматически обновлять подписки"),
        ["send_hwid"] = ("Send HWID to subscriptions", "Передавать HWID в подписки"),
        ["send_hwid_desc"] = ("Many subscription providers allow only registered devices. The device ID (Windows MachineGuid), Windows version and PC model are sent only to the subscription servers you added.",
                              "Многие подписки работают только на зарегистрированных устройствах. ID устройства (MachineGuid Windows), версия Windows и модель ПК отправляются только серверам добавленных вами подписок."),
        ["hwid_copied"] = ("HWID copied", "HWID скопирован"),
        ["language"] = ("Language (applies after restart)", "Язык (после перезапуска)"),
        ["lang_system"] = ("System", "Системный"),
        ["service"] = ("VPN service", "Служба VPN"),
        ["service_ok"] = ("KerosineCore service is running — no administrator prompt is needed to connect.",
                          "Служба KerosineCore работает — подключение без запроса прав администратора."),
        ["service_missing"] = ("KerosineCore service is not running. Connecting will ask for administrator rights (UAC) each time. Install the service to avoid this.",
                               "Служба KerosineCore не запущена. При каждом подключении будет запрос прав администратора (UAC). Установите службу, чтобы избежать этого."),
        ["install_service"] = ("Install / start service (UAC)", "Установить / запустить службу (UAC)"),

        // logs / about
        ["logs_note"] = ("Passwords, UUIDs and subscription tokens are removed from logs. Logs stay on this computer.",
                         "Пароли, UUID и токены подписок удаляются из логов. Логи остаются на этом компьютере."),
        ["refresh"] = ("Refresh", "Обновить"),
        ["copy"] = ("Copy", "Копировать"),
        ["about_desc"] = ("A VPN client built on the sing-box engine. Kerosine has no servers of its own: import your own configuration.",
                          "VPN-клиент на движке sing-box. У Kerosine нет своих серверов: импортируйте свою конфигурацию."),
        ["engine"] = ("VPN engine", "VPN-движок"),
        ["licenses"] = ("Open-source licenses", "Лицензии"),
        ["privacy"] = ("No telemetry. Traffic content is never collected. Configurations are only sent to the servers they point to.",
                       "Без телеметрии. Содержимое трафика не собирается. Конфигурации отправляются только на указанные в них серверы."),

        // tray / confirmations
        ["tray_open"] = ("Open Kerosine", "Открыть Kerosine"),
        ["tray_exit"] = ("Exit (disconnects VPN)", "Выход (отключает VPN)"),
        ["tray_running"] = ("Kerosine keeps running in the notification area while the VPN is connected.",
                            "Kerosine продолжает работать в области уведомлений, пока VPN подключён."),

        // localized core errors, keyed by CoreError.Kind
        ["clipboard_empty"] = ("The clipboard is empty", "Буфер обмена пуст"),
        ["err_no_profile"] = ("Add and select a server first", "Сначала добавьте и выберите сервер"),
        ["err_permission"] = ("Administrator rights are required to create the VPN adapter", "Для создания VPN-адаптера нужны права администратора"),
        ["err_uac_cancel"] = ("The administrator prompt was cancelled", "Запрос прав администратора отменён"),
        ["err_service_unavailable"] = ("The Kerosine core is not running", "Ядро Kerosine не запущено"),
        ["err_core_missing"] = ("kerosine-core.exe is missing — reinstall Kerosine", "Нет kerosine-core.exe — переустановите Kerosine"),
        ["err_busy"] = ("Another Kerosine core is already running", "Уже запущено другое ядро Kerosine"),
        ["err_config"] = ("Invalid server configuration", "Некорректная конфигурация сервера"),
        ["err_tun"] = ("Could not create the VPN adapter (Wintun)", "Не удалось создать VPN-адаптер (Wintun)"),
        ["err_start"] = ("The VPN engine failed to start", "VPN-движок не запустился"),
        ["err_timeout"] = ("Connection timed out", "Превышено время ожидания"),
        ["err_unreachable"] = ("VPN server is unreachable", "VPN-сервер недоступен"),
        ["err_network"] = ("No network route to the VPN server", "Нет сетевого маршрута до VPN-сервера"),
        ["err_dns"] = ("Cannot resolve the server address (DNS)", "Не удаётся определить адрес сервера (DNS)"),
        ["err_tls"] = ("TLS handshake failed", "Ошибка TLS-рукопожатия"),
        ["err_rejected"] = ("Server rejected the connection — check the key/password", "Сервер отклонил подключение — проверьте ключ/пароль"),
        ["err_connection_lost"] = ("Connection lost", "Соединение потеряно"),
        ["err_import_empty"] = ("No servers found in the data", "В данных не найдено серверов"),
        ["err_import_invalid"] = ("No valid servers in the data", "Нет корректных серверов"),
        ["err_import_unsupported"] = ("This format or protocol is not supported", "Формат или протокол не поддерживается"),
        ["err_subscription_url"] = ("Invalid subscription URL", "Некорректный URL подписки"),
        ["err_subscription_dns"] = ("Subscription host not found (DNS)", "Хост подписки не найден (DNS)"),
        ["err_subscription_tls"] = ("Subscription server certificate is not trusted", "Сертификат сервера подписки не доверенный"),
        ["err_subscription_timeout"] = ("Subscription server timed out", "Сервер подписки не ответил"),
        ["err_subscription_connect"] = ("Cannot connect to the subscription server", "Нет соединения с сервером подписки"),
        ["err_subscription_http"] = ("Subscription server returned an error", "Сервер подписки вернул ошибку"),
        ["err_subscription_empty"] = ("Subscription is empty or unreadable", "Подписка пустая или нечитаемая"),
        ["err_subscription_parse"] = ("Subscription is empty or unreadable", "Подписка пустая или нечитаемая"),
        ["err_subscription_too_large"] = ("Subscription is too large", "Подписка слишком большая"),
        ["err_exists"] = ("This subscription is already added", "Эта подписка уже добавлена"),
        ["err_generic"] = ("Something went wrong", "Что-то пошло не так"),
    };
}

/// <summary><c>{Loc:T key}</c> in XAML.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>
    /// Holds the key supplied through the constructor. The public setter lets it be changed after
    /// construction. ProvideValue reads whatever value it holds at evaluation time and hands it to
    /// Loc.T unchanged.
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// The positional argument in markup such as {Loc:T nav_home} arrives here as the key string.
    /// The class declares no parameterless constructor, so markup has to supply the key in this
    /// positional form.
    /// </summary>
    public TExtension(string key) => Key = key;

    /// <summary>
    /// Runs when the XAML parser evaluates the extension, normally as the element is created. It
    /// returns a plain string rather than a binding, so the target property keeps the text of
    /// whichever language was active at that moment and never updates. The service provider is not
    /// consulted, so every target gets the same result for the same key. An unknown key shows as
    /// the key itself, just as it does with T.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
}
