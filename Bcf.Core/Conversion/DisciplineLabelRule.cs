namespace Bcf.Core.Conversion
{
    // Правило метки дисциплины: часть имени файла модели и метка, которую она даёт.
    public sealed class DisciplineLabelRule
    {
        public string FileNameFragment { get; set; }
        public string Label { get; set; }
    }
}
