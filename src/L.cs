/*
 * Supplies the launcher's Russian interface text by key. T returns the text for a key, or the key
 * itself when it is unknown. F fills {0} placeholders through string.Format. ModsCount joins a
 * number with the right plural form of "мод" (mod).
 */
namespace PriveRex;

/// <summary>All visible text.</summary>
public static class L
{
    /// <summary>
    /// Lookups use the default ordinal, case-sensitive comparer, so "Play" will not find "play".
    /// Entries with {0} should be read through F, because T returns the braces as they are. The
    /// "\n" in modsHint is a real line break in the shown text.
    /// </summary>
    private static readonly Dictionary<string, string> D = new()
    {
        ["play"] = "Играть", ["update"] = "Обновить", ["checking"] = "Проверка…", ["launching"] = "Запуск…",
        ["gameRunning"] = "Игра запущена", ["ping"] = "Пинг: {0} мс",
        ["pingGreat"] = "(идеальное соединение)", ["pingGood"] = "(хорошее соединение)",
        ["pingOk"] = "(играть можно, но могут наблюдаться задержки)",
        ["pingBad"] = "(плохое соединение — игра может быть некомфортной)",
        ["closeGame"] = "Закрыть", ["closing"] = "Игра закрывается…",
        ["retry"] = "Повторить", ["pickFolder"] = "Указать папку игры",
        ["updateNeeded"] = "Необходимо загрузить обновление ({0} Мб)",
        ["updateNeededLauncher"] = "Необходимо загрузить обновление для лаунчера ({0} Мб)",
        ["updateNeededMods"] = "Необходимо загрузить обновление для модов ({0} Мб)",
        ["removeConfirm"] = "Нажми ещё раз для удаления", ["removeFailed"] = "Не удалось удалить: {0}",
        ["folderLabel"] = "Папка с игрой в Steam", ["changeFolder"] = "Изменить папку", ["mods"] = "Моды",
        ["openLauncherFolder"] = "Открыть папку с модами и лаунчером",
        ["modsHint"] = "Обязательные моды нужны для игры на сервере и не отключаются.\nДополнительные можно включить — изменения применятся при следующем запуске игры.",
        ["fbTitleFirst"] = "Поделись впечатлением", ["fbTitleUninstall"] = "Напоследок пара слов?",
        ["fbSubFirst"] = "Расскажи, что понравилось, а что можно улучшить. Мы читаем каждый отзыв, быстро рассматриваем его и обязательно учитываем.",
        ["fbSubUninstall"] = "Расскажи, что не устроило или что можно улучшить. Каждый отзыв мы читаем лично и рассматриваем в первую очередь.",
        ["fbDiscord"] = "Если хочешь, чтобы мы связались с тобой, оставь в отзыве свой Discord.",
        ["fbHintFirst"] = "Что не зашло, чего не хватило, что показалось неудобным…",
        ["fbHintUninstall"] = "Что тебя не устроило? Любая мелочь поможет…",
        ["fbSend"] = "Оставить отзыв", ["fbSkip"] = "Пропустить", ["fbDelete"] = "Удалить", ["fbChanged"] = "Я передумал",
        ["fbEmpty"] = "Заполни, пожалуйста, поле отзыва",
        ["fbFailed"] = "Не удалось отправить. Проверь интернет и попробуй ещё раз",
        ["fbThanks"] = "Спасибо за отзыв!",
        ["fbThanksSub"] = "Мы обязательно его прочитаем и рассмотрим в ближайшее время.",
        ["fbConfirmTitle"] = "Значит, точно удаляем?",
        ["fbConfirmSub"] = "Моды и лаунчер будут удалены с компьютера. Персонаж и мир хранятся на сервере, с ними ничего не случится.",
        ["modsUnavailable"] = "Список модов появится после проверки обновлений",
        ["modToggleFailed"] = "Не удалось переключить мод: {0}",
        ["modsHidden"] = "И ещё {0} (исправления, библиотеки и зависимости)",
        ["noFolder"] = "Папка не выбрана",
        ["notFound"] = "Valheim не найден — укажи папку с игрой",
        ["badFolder"] = "В этой папке нет Valheim",
        ["offline"] = "Нет связи с сервером обновлений. Проверь интернет и нажми «Повторить».",
        ["noSteam"] = "Steam не найден", ["gameNotStarted"] = "Игра не запустилась. Попробуй ещё раз",
        ["steamNotStarted"] = "Steam не запустился. Запусти его вручную и нажми «Играть» снова",
        ["installLauncher"] = "Установить лаунчер",
        ["installFailed"] = "Не удалось установить: {0}",
        ["removeAll"] = "Удалить модификации и лаунчер",
        ["serverOnline"] = "Подключение доступно", ["serverOffline"] = "Сервер недоступен",
        ["serverUnreachable"] = "Сервер не отвечает", ["currentOnline"] = "Текущий онлайн:",
        ["maintenance"] = "Вероятно, ведутся технические работы",
        ["newsTitle"] = "последние новости и обновления", ["gotIt"] = "Понятно",
        ["enableTitle"] = "Ты уверен(а)?", ["enableYes"] = "Да, включай", ["enableCancel"] = "Отмена",
        ["newsLoading"] = "Загрузка…", ["noNews"] = "Новостей пока нет", ["newsFailed"] = "Не удалось загрузить новости",
        ["selfUpdateFailed"] = "Не удалось обновить лаунчер: {0}",
    };

    /// <summary>
    /// An unknown key comes back as the key itself, so a mistyped key shows up as raw key text on
    /// screen instead of throwing.
    /// </summary>
    public static string T(string key) => D.TryGetValue(key, out var s) ? s : key;
    /// <summary>
    /// For example, F("ping", 42) gives "Пинг: 42 мс". An unknown key is formatted as itself and
    /// has no placeholders, so the args are ignored. A text with more placeholders than args throws
    /// FormatException.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(T(key), args);
    public static string ModsCount(int n)
    {
        // r is the last digit and r100 the last two digits. Russian chooses the noun form from
        // these, with 11–14 as exceptions.
        var r = n % 10; var r100 = n % 100;
        // The second test reads as (r in 2..4) && (r100 < 12 || r100 > 14), since "or" belongs to
        // the r100 pattern. Traces: 1 and 21 give "мод"; 11 gives "модов"; 3 and 22 give "мода";
        // 13 and 112 give "модов"; 0, 5 and 25 give "модов".
        var word = r == 1 && r100 != 11 ? "мод"
                 : r is >= 2 and <= 4 && r100 is < 12 or > 14 ? "мода" : "модов";
        return $"{n} {word}";
    }
}
