using CommunityToolkit.Mvvm.ComponentModel;
using SyvaRel.Models;
using SyvaRel.Services;

namespace SyvaRel.ViewModels
{
    /// <summary>
    /// Change notices (SetProperty, OnPropertyChanged) come from ObservableObject; the items of
    /// ItemDetailViewModel and NewItemViewModel live in one store shared by all view models.
    /// </summary>
    public class BaseViewModel : ObservableObject
    {
        public static IDataStore<Item> DataStore { get; } = new MockDataStore();
    }
}
