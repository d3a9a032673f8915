using System.Windows;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorroFen.Models;
using LorroFen.Services.Bcf;

namespace LorroFen.Services
{
    /// <summary>
    /// Where a zone comes from: a whole model or a saved selection set.
    /// </summary>
    public enum ZoneSourceKind
    {
        Model,
        SelectionSet,
    }
}
