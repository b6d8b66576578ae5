using System;
using System.ServiceModel.Syndication;
using System.Xml;
using System.Linq;

namespace bos_updater_ng
{
    /// <summary>
    /// Loads a feed and keeps at most two items; the static url is shared by all callers so a
    /// repeated address is not loaded twice.
    /// </summary>
    public class NewsReader
    {
        /// <summary>
        /// Guards the read-and-set of url so two concurrent calls with the same address cannot both
        /// load it.
        /// </summary>
        public static object lockObject = new object();
        public static string url = null;

        /*
         * FindLastWordIndex(string str) - вспомогательная функция для корректного обрезания длины текста.
         *
         * Смысл функции - получить индекс последнего пробела среди первых 150 символов str,
         * после которого есть непустой текст
         */
        public static int FindLastWordIndex(string str)
        {
            bool noSpaces = false;
            int index = str.Length - 1;
            // The cut point is never past position 150. Callers pass only texts longer than 150,
            // so position 150 always exists.
            if (index > 150)
            {
                index = 150; // установим максимально возможную длину
            }

            for (int i = index; i >= 0; i--)
            {
                if (str[i] != ' ')
                {
                    // Set before the space test, so a space counts only if a non-space lies
                    // somewhere after it.
                    noSpaces = true; // проверка – после позиции есть непустой текст
                }

                if (str[i] == ' ' && noSpaces) // пробел, после которого есть непустой текст
                {
                    return i; // возвращаем индекс 
                }
            }
            // With no suitable space, a long text is cut at 151 characters. An empty string
            // returns 0.
            return index + 1; // если такого пробела нет, возвращаем индекс в полной длине
        }


        /*
         * UpdateNews(*) возвращает новые данные при изменении url
         *
         * Получение и создание массивов символьных данных из RSS-канала
         */
        public static NewsData[] UpdateNews(string address)
        {
            SyndicationFeed feed = null;
            Console.WriteLine("Loading news feed {0}", address);
            lock (lockObject) // проверка на уникальность url
            {
                // Returns null both for a repeat address and for the failure and empty cases
                // below, so null means "nothing new to show".
                if (url == address)
                {
                    return null; // данные по RSS не обновлены
                }
                // Recorded before loading, so an address that fails to load is still treated as
                // loaded and is not retried until a different address is passed.
                url = address; // новые данные из RSS
            }
            try
            {
                using (XmlReader reader = XmlReader.Create(address))
                    feed = SyndicationFeed.Load(reader);
            }
            catch
            {
                Console.WriteLine("Failed to parse news feed");
                return null; // что-то пошло не так :(
            }
            // At most two items, e.g. a feed of 5 gives 2 and a feed of 1 gives 1.
            int count = feed.Items.Count() < 2 ? feed.Items.Count() : 2;
            if (count == 0)
            {
                return null; // возвращаем NULL при пустом запросе
            }
            var data = new NewsData[count];
            int i = 0;
            foreach (SyndicationItem item in feed.Items)
            {
                if (i == count)
                {
                    break;
                }
                if (item.Links.Count() == 0)
                {
                    // Array elements of a struct type are written in place, so no copy needs to be
                    // stored back.
                    data[i].link = null; // записываем нулевой указатель
                }
                else
                {
                    data[i].link = item.Links[0].Uri.ToString(); // записываем url в структуру
                }
                // A missing title or summary stays null; the caller then shows no news.
                data[i].title = item.Title?.Text; // записываем заголовок в структуру
                data[i].text = item.Summary?.Text; // записываем текст в структуру
                Console.WriteLine("feed title is {0}, text is: {1}, link: {2}", data[i].title, data[i].text, data[i].link); // логируем данные для отладки
                // For example, a 300-character summary whose last usable space is at 142 becomes
                // its first 142 characters plus "...".
                if (data[i].text?.Length > 150) // если длина текста больше 150 символов
                {
                    int index = FindLastWordIndex(data[i].text); // нахождение индекса
                    data[i].text = data[i].text.Substring(0, index) + "..."; // дописываем "..." к тексту
                }
                Console.WriteLine("will show as: {0}", data[i].text);
                data[i].xamlString = data[i].text;
                i++; // шаг массива
            }
            return data; // возвращаем новые данные
        }

    }

    public struct NewsData
    {
        public string text;
        public string link;
        public string title;
        public string xamlString;
    }
}
