// STAND-IN for the maker's datalink selection control, which can't be had here: its namespaces
// and the view model that DatalinkManager holds, nothing more.
namespace DataLinkSelectionControl
{
}

namespace Torlalor.DatalinkSelectionControl
{
    public class DSCViewModel
    {
    }
}
