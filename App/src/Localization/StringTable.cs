namespace Localization
{
    /// <summary>
    /// Таблица строк плагина: тексты сводки, сообщений об ошибках, имена параметров и форматы.
    /// </summary>
    public static class StringTable
    {
        // Разделитель строк сводки
        public static string GetString70() => "\n";

        // Заголовки сводки: очистка и простановка
        public static string GetString76() => "Очистка параметров осей и отметок";
        public static string GetString77() => "Простановка параметров осей и отметок";
        public static string GetString78() => "очищено";
        public static string GetString79() => "заполнено";

        // Имена транзакций
        public static string GetString80() => "Очистка осей и отметок";
        public static string GetString81() => "Простановка осей и отметок";

        // Строка по категории: «Категория «Стены»: заполнено 3 из 4»
        public static string GetString82() => "Категория «";
        public static string GetString83() => "»: ";
        public static string GetString84() => " ";
        public static string GetString85() => " из ";

        // Итог: «Итого ЗАПОЛНЕНО: 7»
        public static string GetString86() => "Итого ";
        public static string GetString87() => ": ";

        // Ошибки: «Ошибки (45):», «… и ещё 15 ошибок»
        public static string GetString88() => "Ошибки (";
        public static string GetString89() => "):";
        public static string GetString90() => "… и ещё ";
        public static string GetString91() => " ошибок";

        // Имена заполняемых параметров
        public static string GetString92() => "М_В_Осях(текст)";
        public static string GetString93() => "М_Отметка_Низа(текст)";
        public static string GetString94() => "М_Отметка_Верха(текст)";

        // Сообщения об ошибках по элементу: «Элемент 123: …»
        public static string GetString95() => "Элемент ";
        public static string GetString96() => ": параметры только для чтения, очистка невозможна";
        public static string GetString97() => ": ошибка очистки (";
        public static string GetString98() => ")";
        public static string GetString99() => ": нет параметров у категории «";
        public static string GetString100() => "»";
        public static string GetString101() => ": параметры только для чтения";
        public static string GetString102() => ": не удалось определить отметки низа и верха";

        // Разделитель диапазона осей и значение при отсутствии осей
        public static string GetString103() => "-";

        // Параметр толщины в типе стены
        public static string GetString104() => "Толщина";

        // Разделитель осей по X и по Y: «1-3/А-Б»
        public static string GetString105() => "/";

        public static string GetString106() => ": ошибка записи (";

        // Формат отметки в метрах и префикс для отметок выше нуля
        public static string GetString107() => "0.000";
        public static string GetString108() => "+";
    }
}
