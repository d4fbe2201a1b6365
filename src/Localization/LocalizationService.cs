using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace HuggingFaceDownloader.Localization
{
    /// <summary>
    /// The program's texts in English and Russian. A language switch raises "Item[]", so every
    /// binding to the indexer retranslates at once.
    /// </summary>
    public sealed class LocalizationService : INotifyPropertyChanged
    {
        /// <summary>
        /// This is the single shared instance that bindings and code read texts from.
        /// </summary>
        public static LocalizationService Instance { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>"en" or "ru".</summary>
        public string Language { get; private set; } = "en";

        /// <summary>Any language without a table, or none, is English.</summary>
        public void SetLanguage(string? lang)
        {
            // Any value other than "ru", including null, becomes "en".
            Language = lang == "ru" ? "ru" : "en";
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            // "Item[]" is the property name WPF uses to refresh indexer bindings, so every bound
            // text re-reads.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }

        /// <summary>The text in the current language, else the English one, else the key.</summary>
        public string this[string key] =>
            Texts.TryGetValue(key, out var text) ? (Language == "ru" ? text.Ru : null) ?? text.En : key;

        /// <summary>
        /// Numbers are formatted with the OS culture, not the chosen language. A template with more
        /// placeholders than args throws a FormatException. For example, Format("Error.Prefix",
        /// "x") in English gives "Error: x".
        /// </summary>
        public string Format(string key, params object[] args) =>
            string.Format(CultureInfo.CurrentCulture, this[key], args);

        /// <summary>
        /// Picks the form for n from "one|few|many" (Russian) or "one|other" (English).
        /// </summary>
        public string Plural(string key, int n)
        {
            var forms = this[key].Split('|');
            int index;
            if (Language == "ru")
            {
                // n must not be int.MinValue, because Math.Abs throws an OverflowException for it.
                var last = Math.Abs(n) % 10;
                var lastTwo = Math.Abs(n) % 100;
                // The second test reads as (last is 2 to 4) && (lastTwo < 12 or > 14). Examples
                // are 1 and 21 → 0 (файл), 2, 3, 4 and 22 → 1 (файла), and 0, 5, 11, 12 to 14 and
                // 25 → 2 (файлов).
                index = last == 1 && lastTwo != 11 ? 0
                      : last is >= 2 and <= 4 && lastTwo is < 12 or > 14 ? 1
                      : 2;
            }
            else
            {
                // Only exactly 1 is singular, so 0 and -1 take the plural.
                index = n == 1 ? 0 : 1;
            }
            // When there are fewer forms than the index, the last form is used. A missing key has
            // one form, the key itself.
            return forms[Math.Min(index, forms.Length - 1)];
        }

        /// <summary>
        /// Ru may be null, in which case the indexer shows En. The {n} placeholders in both texts
        /// must match the args that callers pass to Format.
        /// </summary>
        private static readonly Dictionary<string, (string En, string? Ru)> Texts = new()
        {
            ["Api.AccessDenied"] = ("Access denied: the repository is private or gated (401/403).", "Доступ запрещён: репозиторий закрытый или требует принять условия (401/403)."),
            ["Api.RateLimit"] = ("Too many requests (429): try again in a minute.", "Слишком много запросов (429): повторите через минуту."),
            ["Api.RepoNotFound"] = ("Repository {0} not found (404).", "Репозиторий {0} не найден (404)."),
            ["Auth.BrowserUnavailable"] = ("The browser sign-in can't start here.", "Вход через браузер здесь недоступен."),
            ["Auth.CallbackPage"] = ("Signed in. You can close this page and return to the program.", "Вход выполнен. Закройте эту страницу и вернитесь в программу."),
            ["Auth.Denied"] = ("Sign-in was denied.", "Вход отклонён."),
            ["Auth.Expired"] = ("The sign-in code expired. Try again.", "Срок действия кода истёк. Попробуйте снова."),
            ["Auth.Failed"] = ("Sign-in failed.", "Не удалось войти."),
            ["Auth.Network"] = ("The sign-in service can't be reached.", "Сервис входа недоступен."),
            ["Auth.NotConfigured"] = ("Browser sign-in is not configured in this build.", "Вход через браузер не настроен в этой сборке."),
            ["Btn.Cancel"] = ("Cancel", "Отмена"),
            ["Btn.Clear"] = ("Clear", "Очистить"),
            ["Btn.Delete"] = ("Delete", "Удалить"),
            ["Col.Date"] = ("Date", "Дата"),
            ["Col.File"] = ("File", "Файл"),
            ["Col.Repository"] = ("Repository", "Репозиторий"),
            ["Col.Size"] = ("Size", "Размер"),
            ["Col.Type"] = ("Type", "Тип"),
            ["Dialog.ChooseFolder"] = ("Choose the destination folder", "Выберите папку назначения"),
            ["Dialog.ClearQueue"] = ("Remove every file from the queue?", "Убрать все файлы из очереди?"),
            ["Dialog.ClearQueueTitle"] = ("Clear queue", "Очистка очереди"),
            ["Dialog.DeleteQueueItem"] = ("Remove the selected file from the queue?", "Убрать выбранный файл из очереди?"),
            ["Dialog.DeleteQueueItemTitle"] = ("Remove from queue", "Удаление из очереди"),
            ["Err.Auth401"] = ("Sign-in required (401).", "Требуется вход (401)."),
            ["Err.ChecksumMismatch"] = ("SHA-256 checksum mismatch: the file was deleted.", "Контрольная сумма SHA-256 не совпала: файл удалён."),
            ["Err.DiskFull"] = ("Not enough disk space.", "Недостаточно места на диске."),
            ["Err.FileMissing"] = ("The downloaded file is missing.", "Скачанный файл не найден."),
            ["Err.Forbidden403"] = ("Access denied (403): accept the repository's terms first.", "Доступ запрещён (403): сначала примите условия репозитория."),
            ["Err.Incomplete"] = ("The download is incomplete.", "Загрузка не завершена."),
            ["Err.IncompletePart"] = ("The download is incomplete; the part is kept for resume.", "Загрузка не завершена; часть файла сохранена для докачки."),
            ["Err.NoData"] = ("No data received; resuming.", "Данные не поступают; докачка."),
            ["Err.NotFound404"] = ("File not found (404).", "Файл не найден (404)."),
            ["Err.Rate429"] = ("Too many requests (429).", "Слишком много запросов (429)."),
            ["Err.Stall"] = ("No data for 60 seconds.", "Нет данных 60 секунд."),
            ["Error.DiskSpace"] = ("Not enough disk space: {0} needed, {1} free.", "Недостаточно места: нужно {0}, свободно {1}."),
            ["Error.DownloadFailed"] = ("{0} failed: {1}", "{0}: ошибка: {1}"),
            ["Error.NoFolder"] = ("Choose an existing destination folder.", "Выберите существующую папку назначения."),
            ["Error.PathOutside"] = ("The path leaves the destination folder: {0}", "Путь выходит за пределы папки назначения: {0}"),
            ["Error.Prefix"] = ("Error: {0}", "Ошибка: {0}"),
            ["Error.SelectOne"] = ("Select at least one file.", "Выберите хотя бы один файл."),
            ["Info.TimeLeft"] = ("Left: {0}", "Осталось: {0}"),
            ["Info.TotalSpeed"] = ("Speed: {0}", "Скорость: {0}"),
            ["Login.Status.CheckToken"] = ("Checking the token…", "Проверка токена…"),
            ["Login.Status.DeviceCode"] = ("Enter this code on the page that opened in your browser.", "Введите этот код на странице, открытой в браузере."),
            ["Login.Status.LoginFailed"] = ("Sign-in failed.", "Не удалось войти."),
            ["Login.Status.OpenBrowser"] = ("Finish signing in in your browser…", "Завершите вход в браузере…"),
            ["Login.Status.TokenBad"] = ("The token was not accepted.", "Токен не принят."),
            ["Main.At"] = ("At once:", "Одновременно:"),
            ["Main.Browse"] = ("Choose…", "Выбрать…"),
            ["Main.Cancel"] = ("Cancel", "Отмена"),
            ["Main.Contact"] = ("Contact the author", "Связь с автором"),
            ["Main.DeselectAll"] = ("Select none", "Снять выбор"),
            ["Main.Destination"] = ("Destination:", "Папка:"),
            ["Main.Download"] = ("Download", "Скачать"),
            ["Main.Filter"] = ("Type:", "Тип:"),
            ["Main.History"] = ("History", "История"),
            ["Main.Load"] = ("Load", "Загрузить"),
            ["Main.Models"] = ("Browse models", "Каталог моделей"),
            ["Main.Open"] = ("Open", "Открыть"),
            ["Main.Queue"] = ("Queue", "Очередь"),
            ["Main.RepoUrl"] = ("Repository URL:", "Адрес репозитория:"),
            ["Main.Search"] = ("Search:", "Поиск:"),
            ["Main.SelectAll"] = ("Select all", "Выбрать все"),
            ["Main.Selected"] = ("Selected:", "Выбрано:"),
            ["Plural.File"] = ("file|files", "файл|файла|файлов"),
            ["Queue.FilesIn"] = ("Files in queue: {0}", "Файлов в очереди: {0}"),
            ["Status.AddedQueue"] = ("Added to the queue: {0} {1} (in all {2})", "Добавлено в очередь: {0} {1} (всего {2})"),
            ["Status.AllQueued"] = ("The selected files are already queued.", "Выбранные файлы уже в очереди."),
            ["Status.Cancelled"] = ("Cancelled.", "Отменено."),
            ["Status.ChooseRepo"] = ("Enter a repository URL such as https://huggingface.co/owner/repo", "Введите адрес репозитория, например https://huggingface.co/owner/repo"),
            ["Status.DownloadingN"] = ("Downloading {0} {1}", "Загружается {0} {1}"),
            ["Status.Failed"] = ("Downloaded {0} in {1}; failed: {2}", "Загружено {0} за {1}; с ошибкой: {2}"),
            ["Status.FoundFiles"] = ("Files found: {0}", "Найдено файлов: {0}"),
            ["Status.LoadingFiles"] = ("Loading the file list…", "Загрузка списка файлов…"),
            ["Status.Success"] = ("All files downloaded on {0} at {1}.", "Все файлы загружены {0} в {1}."),
            ["Status.WithQueue"] = ("Downloading {0} {1}, {2} in the queue", "Загружается {0} {1}, в очереди {2}"),
            ["Terms.DescAs"] = ("{0}, but this repository asks you to accept its terms. Open the repository page, accept them, then press Retry.", "{0}, но этот репозиторий требует принять его условия. Откройте страницу репозитория, примите их и нажмите «Повторить»."),
            ["Terms.YouSignedIn"] = ("You are signed in", "Вы вошли"),
            ["Terms.YouSignedInAs"] = ("You are signed in as {0}", "Вы вошли как {0}"),
            ["Unit.H"] = ("h", "ч"),
            ["Unit.Min"] = ("min", "мин"),
            ["Unit.Sec"] = ("s", "с"),
            ["VM.Pause"] = ("Pause", "Пауза"),
            ["VM.Resume"] = ("Resume", "Продолжить"),
            ["VM.TotalDownloaded"] = ("Downloaded: {0}", "Загружено: {0}"),
            ["VM.TotalSizeLabel"] = ("Total:", "Всего:"),
            ["Win.History"] = ("Download history", "История загрузок"),
            ["Win.Queue"] = ("Queue", "Очередь"),
        };
    }
}
