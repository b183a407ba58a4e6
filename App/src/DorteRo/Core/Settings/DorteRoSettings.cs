using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace DorteRo.Core.Settings
{
    /// <summary>
    /// Yhteiset asetukset kaikille malleille: tallennetaan JSON-tiedostona käyttäjän
    /// sovellustietokansioon (DORTERO), samaan kansioon kuin lisenssitiedosto.
    /// </summary>
    public class DorteRoSettings
    {
        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DORTERO", "settings.json");

        private static DorteRoSettings? _current;

        public double WallThicknessFactor { get; set; } = 0.5;
        public double AxisOverhangFactor { get; set; } = 0.05;

        /// <summary>
        /// BuiltInCategory names; null until the settings are first saved.
        /// </summary>
        public List<string>? SelectedCategories { get; set; }

        public static DorteRoSettings Current => _current ??= Read();

        public static void Load() => _current = Read();

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }

        private static DorteRoSettings Read() =>
            File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<DorteRoSettings>(File.ReadAllText(SettingsPath)) ?? new DorteRoSettings()
                : new DorteRoSettings();

        /// <summary>
        /// Mallikategoriat, joille akselimerkintä kirjoitetaan: (näyttönimi, kategoria, oletuksena valittu).
        /// </summary>
        public static List<(string DisplayName, BuiltInCategory Category, bool DefaultSelected)> GetCommonWallCategories() =>
            new List<(string, BuiltInCategory, bool)>
            {
                ("Стены", BuiltInCategory.OST_Walls, true),
                ("Колонны", BuiltInCategory.OST_Columns, true),
                ("Несущие колонны", BuiltInCategory.OST_StructuralColumns, true),
                ("Каркас несущий", BuiltInCategory.OST_StructuralFraming, true),
                ("Перекрытия", BuiltInCategory.OST_Floors, true),
                ("Фундамент несущей конструкции", BuiltInCategory.OST_StructuralFoundation, true),
                ("Сборки", BuiltInCategory.OST_Assemblies, false),
                ("Обобщенные модели", BuiltInCategory.OST_GenericModel, false)
            };

        /// <summary>
        /// Valitut kategoriat; ennen ensimmäistä tallennusta oletuksena valitut.
        /// </summary>
        public static List<(string DisplayName, BuiltInCategory Category)> Categories()
        {
            var selected = Current.SelectedCategories;
            return GetCommonWallCategories()
                .Where(c => selected == null ? c.DefaultSelected : selected.Contains(c.Category.ToString()))
                .Select(c => (c.DisplayName, c.Category))
                .ToList();
        }
    }
}
