/*
 * Builds and shows a modal WPF settings dialog from a Revit external command, letting the user
 * edit two numeric factors and choose wall categories held in the shared DorteRoSettings.Current
 * object. Execute only opens the dialog; ShowSettingsDialog reads the current values and the
 * category list, builds every control in code, and wires three buttons. The OK handler validates
 * all inputs before it writes anything into Current and calls DorteRoSettings.Save, so a rejected
 * input or Cancel leaves Current as it was. CreateToolTip and AttachTip give every labelled
 * control the same styled tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using DorteRo.Core.Settings;
using TextBox = System.Windows.Controls.TextBox;

namespace DorteRo.Tools.Settings
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command; the command itself does not
    /// touch the model.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SettingsCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            // ShowDialog blocks until the window closes, and the result is Succeeded whether the
            // user pressed OK or Cancel.
            ShowSettingsDialog();
            return Result.Succeeded;
        }

        // ── ToolTip factory ───────────────────────────────────────────────────
        private ToolTip CreateToolTip(string text)
        {
            // The Border carries all the visible styling. MaxWidth 310 together with TextWrapping
            // makes long tooltip texts wrap into a narrow box instead of one wide line.
            var border = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(255, 255, 225)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(118, 118, 118)),
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(10, 8, 10, 8),
                MaxWidth        = 310
            };
            border.Child = new TextBlock
            {
                Text         = text,
                Foreground   = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                FontSize     = 12,
                TextWrapping = TextWrapping.Wrap,
                LineHeight   = 17
            };

            // Zero padding, zero border and a transparent background remove the default ToolTip
            // chrome, so only the Border above is seen.
            return new ToolTip
            {
                Content         = border,
                Padding         = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background      = Brushes.Transparent
            };
        }

        private void AttachTip(FrameworkElement el, string text)
        {
            // Each call builds a new ToolTip rather than sharing one, because a single ToolTip and
            // its Border can belong to only one element at a time.
            el.ToolTip = CreateToolTip(text);
            // The tooltip opens after 150 ms and stays for 25 000 ms (25 s), long enough to read
            // the multi-paragraph texts.
            ToolTipService.SetInitialShowDelay(el, 150);
            ToolTipService.SetShowDuration(el, 25000);
        }

        private void ShowSettingsDialog()
        {
            // ── Hae nykyiset asetukset ─────────────────────────────────────────
            var cats    = DorteRoSettings.GetCommonWallCategories();
            // Current is mutated directly by the OK handler and then saved, so this same reference
            // is the object that gets updated.
            var current = DorteRoSettings.Current;

            // ── Dialogi ───────────────────────────────────────────────────────
            var dlg = new Window
            {
                Title                 = "DorteRo — Seiniakselein asetukset",
                Width                 = 480,
                SizeToContent         = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode            = ResizeMode.NoResize,
                Topmost               = true,
                Background            = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
                FontFamily            = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize              = 12
            };

            // The root stack collects title bar, tabs and button row in that order. Because the
            // window uses SizeToContent.Height, the dialog height follows this stack.
            var root = new StackPanel { Margin = new Thickness(18, 16, 18, 18) };

            // Otsikko
            var titleBar = new StackPanel { Orientation = Orientation.Horizontal,
                                            Margin = new Thickness(0,0,0,12) };
            // If the pack resource cannot be loaded, the exception is swallowed and the dialog
            // opens without an icon or logo; the title text below is added outside the try, so it
            // always appears.
            try
            {
                var iconUri = new Uri(
                    "pack://application:,,,/DorteRo.Tools;component/Assets/Icons/DorteRo_icon_256.png",
                    UriKind.Absolute);
                var iconImage = new System.Windows.Media.Imaging.BitmapImage(iconUri);
                // One BitmapImage serves as both the window icon and the logo source.
                dlg.Icon = iconImage;

                var logoImg = new System.Windows.Controls.Image
                {
                    Source = iconImage,
                    Width  = 34,
                    Height = 34,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                // HighQuality scaling smooths the 256-pixel image shrunk to 34×34.
                RenderOptions.SetBitmapScalingMode(
                    logoImg, BitmapScalingMode.HighQuality);
                titleBar.Children.Add(logoImg);
            }
            catch { /* logo ei näy jos resurssi ei löydy */ }

            titleBar.Children.Add(new TextBlock
            {
                Text       = "DorteRo — Seiniakselein asetukset",
                FontSize   = 16,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            root.Children.Add(titleBar);

            // ── TabControl ───────────────────────────────────────────────────
            var tabs = new TabControl { Margin = new Thickness(0,0,0,14) };

            // ── TAB 1: Yleiset — paksuus, jatke, kategoriat ──────────────────
            var tabYleiset = new TabItem { Header = "Yleiset" };
            var panelYleiset = new StackPanel { Margin = new Thickness(12) };

            // — Yleisasetukset
            panelYleiset.Children.Add(new TextBlock
            {
                Text       = "Oletusparametrit",
                FontWeight = FontWeights.SemiBold,
                Margin     = new Thickness(0,0,0,8)
            });

            // Row 1 is a fixed 8-pixel spacer, so the two label/box pairs go into rows 0 and 2.
            // Column 1 is fixed at 90 and the labels take the remaining width.
            var grid = new Grid { Margin = new Thickness(0,0,0,14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var lblPaksuus = new TextBlock { Text = "Valitun seinän paksuuskerroin", VerticalAlignment = VerticalAlignment.Center };
            // F2 with InvariantCulture always shows a dot and two decimals, e.g. 0.5 becomes
            // "0.50", whatever the user's locale is.
            var wallFactorBox = new TextBox
            {
                Text    = current.WallThicknessFactor.ToString("F2",
                            System.Globalization.CultureInfo.InvariantCulture),
                Padding = new Thickness(6,4,6,4)
            };
            string tipPaksuus = "Valitun seinän paksuuden kerroin ja viivaleima sijoitetaan linjaseinän keskikohtaan.\n\n" +
                                "Suositus: käytä tyyppitasoisia kertoimia, kun ulkoseinän linja halutaan ulkopintaan ja sisäseinän linja sisäpintaan.\n\n" +
                                "Arvo 0.5 tuottaa seinän keskikohdan eli entisen AxisOverhang-toiminnon.";
            AttachTip(lblPaksuus, tipPaksuus);
            AttachTip(wallFactorBox, tipPaksuus);
            Grid.SetRow(lblPaksuus, 0); Grid.SetColumn(lblPaksuus, 0);
            Grid.SetRow(wallFactorBox, 0); Grid.SetColumn(wallFactorBox, 1);

            var lblJatke = new TextBlock { Text = "Jatketun osa yli (kerrointa x seinän paksuus)", VerticalAlignment = VerticalAlignment.Center };
            var overhangBox = new TextBox
            {
                Text    = current.AxisOverhangFactor.ToString("F2",
                            System.Globalization.CultureInfo.InvariantCulture),
                Padding = new Thickness(6,4,6,4)
            };
            string tipJatkeosa = "Jatketun osa on am200-versiossa oletuksena 5‰ eli 0.05 x seinän paksuus. " +
                "Merkitään paksuuttomissa vain sen paksuuden jatke rakennukseen päin.";
            AttachTip(lblJatke, tipJatkeosa);
            AttachTip(overhangBox, tipJatkeosa);
            Grid.SetRow(lblJatke, 2); Grid.SetColumn(lblJatke, 0);
            Grid.SetRow(overhangBox, 2); Grid.SetColumn(overhangBox, 1);

            grid.Children.Add(lblPaksuus);
            grid.Children.Add(wallFactorBox);
            grid.Children.Add(lblJatke);
            grid.Children.Add(overhangBox);
            panelYleiset.Children.Add(grid);

            // — Kategoriat
            var lblCats = new TextBlock
            {
                Text       = "Kategoriat",
                FontWeight = FontWeights.SemiBold,
                Margin     = new Thickness(0,0,0,6)
            };
            string tipKategoriat = "Valittuja kategorioita voidaan irrottaa, vaihtaa tai poistaa hallitusti.\n\n" +
                    "Arkkitehtuuri-kategorioilla viivaleimat ja mitoituksien liitospisteet ovat markkerisolmuja. " +
                    "Markkerisolmut irtoavat automaattisesti, jos isännän seinän reitti siirretään niiden yli.\n\n" +
                    "Kun GeometryLine-kategoria lisätään, viivaleimat ja mitoituspisteet ovat Revit-putkistojen tavoin geometria-solmuja, " +
                    "vaikka ne kiinnittyvätkin yhä isäntä-elementteihin. " +
                    "Tämä parantaa joustavuutta ja korjaa joitakin vaikeita tilanteita, mutta samalla ne irtoavat aina, kun isännän seinän reitti siirretään niiden yli. " +
                    "Lisäksi osa ominaisuuksista, kuten paikallistransformaation muuttaminen yksittäisessä viivaleimassa, " +
                    "ei onnistu muuten kuin editoimalla suoraan markkerin geometriaa erikseen.";
            AttachTip(lblCats, tipKategoriat);
            panelYleiset.Children.Add(lblCats);

            var scroll = new ScrollViewer
            {
                Height          = 165,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background      = Brushes.White,
                BorderBrush     = new SolidColorBrush(Color.FromRgb(204,204,204)),
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(8)
            };
            var catPanel = new StackPanel();
            var categoryBoxes = new Dictionary<string, CheckBox>();

            // A null SelectedCategories is treated as empty, so every checkbox starts unchecked.
            var selectedIds = new HashSet<string>(
                current.SelectedCategories ?? new List<string>());

            // Each tuple supplies a display name, a built-in category and a default flag; the
            // default flag is used only by the reset button.
            foreach (var (displayName, builtInCat, _) in cats)
            {
                // The category's ToString() text is the key used both for the saved selection and
                // for the dictionary below, so saved IDs match only if they were stored in the
                // same form. A repeated key keeps only the last checkbox in the dictionary, and
                // only that one is read on OK.
                var builtInKey = builtInCat.ToString();
                var cb = new CheckBox
                {
                    Content    = displayName,
                    IsChecked  = selectedIds.Contains(builtInKey),
                    Margin     = new Thickness(0,3,0,3)
                };
                AttachTip(cb, "Lisää ”" + displayName + "” seiniakselein luonnin kohdeluokkien lukuun.");
                categoryBoxes[builtInKey] = cb;
                catPanel.Children.Add(cb);
            }
            scroll.Content = catPanel;
            panelYleiset.Children.Add(scroll);

            tabYleiset.Content = panelYleiset;
            tabs.Items.Add(tabYleiset);

            root.Children.Add(tabs);

            // ── Napit ─────────────────────────────────────────────────────────
            var btnGrid = new Grid();
            // Columns are Auto, Star, Auto, 8 px, Auto: the reset button sits at the left, the
            // star column pushes OK and Cancel to the right edge, and the 8-pixel column separates
            // them.
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var btnDefault = new Button
            {
                Content = "Palauta oletukset",
                Padding = new Thickness(12,6,12,6)
            };
            AttachTip(btnDefault, "Palauta mallin yläpaksuus, jatke ja tulostasot mutta jätä kategoriat muuttamatta.");
            Grid.SetColumn(btnDefault, 0);

            // IsDefault makes Enter trigger this handler from anywhere in the dialog, including
            // the text boxes.
            var btnOk = new Button
            {
                Content   = "OK",
                Padding   = new Thickness(16,6,16,6),
                FontWeight = FontWeights.SemiBold,
                IsDefault = true
            };
            AttachTip(btnOk, "Tallenna uusi yhteinen, kaikille malleille ja istunnoille pysyvä asetus.");
            Grid.SetColumn(btnOk, 2);

            // IsCancel makes Esc press this button.
            var btnCancel = new Button
            {
                Content = "Peruuta",
                Padding = new Thickness(14,6,14,6),
                IsCancel = true
            };
            Grid.SetColumn(btnCancel, 4);

            // Reset changes only the controls, not Current. Nothing is kept until OK succeeds, and
            // Cancel after a reset discards it.
            btnDefault.Click += (_, __) =>
            {
                // These literals use the same F2 format as the initial texts, so they parse on OK
                // like any typed value.
                wallFactorBox.Text    = "0.50";
                overhangBox.Text      = "0.05";
                foreach (var (_, builtInCat, defaultVal) in cats)
                {
                    // TryGetValue skips a category that has no checkbox. Each box is set to its
                    // default flag, so categories can be checked or unchecked here.
                    if (categoryBoxes.TryGetValue(builtInCat.ToString(), out var cb))
                        cb.IsChecked = defaultVal;
                }
            };

            // The checks run in order: wall factor, overhang, then categories. The first failure
            // shows a warning and returns with the dialog still open. Current is written only
            // after all three checks pass.
            btnOk.Click += (_, __) =>
            {
                // Validoi ja tallenna
                string wallText = wallFactorBox.Text.Replace(',', '.').Trim();
                // Replacing a comma with a dot accepts both decimal styles, e.g. "0,75" becomes
                // "0.75" and parses to 0.75 with InvariantCulture.
                string overText = overhangBox.Text.Replace(',', '.').Trim();

                // Zero is accepted and only negative values are rejected, e.g. "-0.1" fails while
                // "0" passes.
                if (!double.TryParse(wallText, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var wallVal) || wallVal < 0.0)
                {
                    MessageBox.Show("Seinän paksuuskertoimen tulee olla 0.0 tai suurempi.",
                        "Virheellinen arvo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!double.TryParse(overText, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var overVal) || overVal < 0.0)
                {
                    MessageBox.Show("Jatkeosan kertoimen tulee olla 0.0 tai suurempi.",
                        "Virheellinen arvo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only boxes with IsChecked exactly true count, and the keys are the category
                // ToString() texts that go into SelectedCategories.
                var newSelected = categoryBoxes
                    .Where(kv => kv.Value.IsChecked == true)
                    .Select(kv => kv.Key)
                    .ToList();

                // An empty selection is refused, so a saved state never has zero categories from
                // this dialog.
                if (newSelected.Count == 0)
                {
                    MessageBox.Show("Valitse vähintään yksi kategoria.",
                        "Ei kategoriaa", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Päivitä Currentia suoraan — ei persisteinään haettua objektia
                // eli ei kutsuta DorteRoSettings.Get() uudelleen tässä
                current.WallThicknessFactor = wallVal;
                current.AxisOverhangFactor  = overVal;
                current.SelectedCategories  = newSelected;

                // Save is called only after all three fields are assigned, so it always receives a
                // consistent set of values.
                DorteRoSettings.Save();
                // Setting DialogResult on a window shown with ShowDialog ends the modal loop and
                // lets ShowDialog return.
                dlg.DialogResult = true;
                dlg.Close();
            };

            btnCancel.Click += (_, __) =>
            {
                // Cancel never writes to Current, so the values in memory stay as they were before
                // the dialog opened.
                dlg.DialogResult = false;
                dlg.Close();
            };

            btnGrid.Children.Add(btnDefault);
            btnGrid.Children.Add(btnOk);
            btnGrid.Children.Add(btnCancel);
            root.Children.Add(btnGrid);

            dlg.Content = root;
            // Modal: control returns to Execute only after OK, Cancel or closing the window.
            dlg.ShowDialog();
        }
    }
}
