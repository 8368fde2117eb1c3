/*
 * A file model that adds nothing to BaseFileModel.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BrireTo.SelmeVex.G4.Models;

public class XlsxFileModel : BaseFileModel
{
    public XlsxFileModel()
    {
    }
}
