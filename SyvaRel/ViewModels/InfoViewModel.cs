/*
 * A view model with no members beyond those inherited from BaseViewModel.
 */
using SyvaRel.Services;

namespace SyvaRel.ViewModels
{
    public class InfoViewModel : BaseViewModel
    {
        public InfoViewModel()
        {
        }
    }
}
