/*
 * Checks the XAML views under src/Views against their code: every event attribute must name a void
 * method in the code-behind, and the first segment of every binding path must be a public property
 * of the type bound at that point. Check walks each view's element tree recursively, starting from
 * the view's model, and adds each name to found or missing. Children under an ItemTemplate switch
 * to the element type of the nearest ItemsSource. The test then asserts that no name is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LorroFen.ViewModels;
using Xunit;

namespace LorroFen.Tests
{
    public class XamlBindingTests
    {
        // DataContext, который плагин (src/Plugins) даёт каждому виду; остальные виды ничего не привязывают.
        private static readonly Dictionary<string, Type> ViewModels = new Dictionary<string, Type>
        {
            { "ClashGrouperView", typeof(ClashGrouperViewModel) },
            { "BcfExportView", typeof(BcfExportViewModel) },
            { "BcfExportReportView", typeof(BcfExportReportViewModel) },
            { "ClashResolverView", typeof(ClashResolverViewModel) },
            { "ElementSearchView", typeof(ElementSearchViewModel) }
        };

        /// <summary>
        /// Attributes with these names are read as handler method names, not as bindings.
        /// </summary>
        private static readonly string[] Events =
            { "Click", "Loaded", "MouseDown", "RequestNavigate", "Checked", "Unchecked", "SelectionChanged", "TextChanged" };

        /// <summary>
        /// Captures word characters and dots after an optional Path=, so "{Binding
        /// Path=Items.Count}" yields "Items.Count" and "{Binding}" yields an empty group.
        /// </summary>
        private static readonly Regex BindingPath = new Regex(@"^\{Binding\s*(?:Path=)?([\w.]*)");

        [Fact]
        public void EveryBindingPathAndHandlerOfTheViewsExists()
        {
            string views = Path.Combine(SolutionFolder(), "src", "Views");
            var found = new List<string>();
            var missing = new List<string>();
            foreach (string file in Directory.GetFiles(views, "*.xaml"))
            {
                string view = Path.GetFileNameWithoutExtension(file);
                // The code-behind may be named View.xaml.cs or View.cs.
                string codeBehind = File.ReadAllText(File.Exists(file + ".cs") ? file + ".cs" : Path.Combine(views, view + ".cs"));
                // A view not in the map gets a null model, so any binding it has lands in missing.
                ViewModels.TryGetValue(view, out Type viewModel);
                Check(XDocument.Load(file).Root, viewModel, viewModel, codeBehind, view, found, missing);
            }

            // These two known entries show that both the handler check and the binding check
            // actually ran.
            Assert.Contains("ClashResolverView: BtnQuickZMinus_Click", found);
            Assert.Contains("BcfExportView: Target", found);
            Assert.Empty(missing);
        }

        // Пути внутри ItemTemplate проверяются по типу элемента коллекции из ItemsSource;
        // DataContext.X через RelativeSource — по модели представления вида.
        private static void Check(XElement element, Type context, Type viewModel, string codeBehind, string view,
            List<string> found, List<string> missing)
        {
            // Only an ItemsSource on this same element changes the type that its ItemTemplate
            // children see.
            Type itemType = context;
            foreach (XAttribute attribute in element.Attributes().Where(a => a.Name.Namespace == XNamespace.None))
            {
                string name = attribute.Name.LocalName;
                if (Events.Contains(name))
                {
                    // Looks for a declaration such as "void BtnQuickZMinus_Click(" anywhere in the
                    // code-behind text.
                    bool handled = Regex.IsMatch(codeBehind, @"\bvoid\s+" + attribute.Value + @"\s*\(");
                    (handled ? found : missing).Add(view + ": " + attribute.Value);
                    continue;
                }

                Match match = BindingPath.Match(attribute.Value);
                if (!match.Success || match.Groups[1].Value.Length == 0) continue;
                string path = match.Groups[1].Value;
                Type type = context;
                // A RelativeSource binding to "DataContext.X" is checked as X on the view's model,
                // not on the item type.
                if (path.StartsWith("DataContext.") && attribute.Value.Contains("RelativeSource"))
                {
                    path = path.Substring("DataContext.".Length);
                    type = viewModel;
                }

                // Only the first segment is checked: "Selected.Name" checks that Selected exists.
                string first = path.Split('.')[0];
                var property = type?.GetProperties().FirstOrDefault(p => p.Name == first);
                (property != null ? found : missing).Add(view + ": " + first);
                // Single throws unless the property type implements IEnumerable<T> exactly once.
                if (property != null && name == "ItemsSource")
                    itemType = property.PropertyType.GetInterfaces()
                        .Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                        .GetGenericArguments()[0];
            }

            foreach (XElement child in element.Elements())
                Check(child, child.Name.LocalName.EndsWith(".ItemTemplate") ? itemType : context, viewModel, codeBehind,
                    view, found, missing);
        }

        private static string SolutionFolder()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the test output folder until LorroFen.sln appears, and fails at the
            // drive root if it never does.
            while (!File.Exists(Path.Combine(folder.FullName, "LorroFen.sln")))
                folder = folder.Parent;
            return folder.FullName;
        }
    }
}
