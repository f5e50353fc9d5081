/*
 * Shell navigation passes an ItemId query parameter into this view model. Its setter starts an
 * asynchronous lookup in DataStore, which then fills Id, Text and Description.
 */
using System;

using SyvaRel.Models;
using Microsoft.Maui.Controls;

namespace SyvaRel.ViewModels
{
    /// <summary>
    /// Maps the navigation query parameter named ItemId onto the ItemId property.
    /// </summary>
    [QueryProperty(nameof(ItemId), nameof(ItemId))]
    public class ItemDetailViewModel : BaseViewModel
    {
        private string itemId;
        private string text;
        private string description;
        /// <summary>
        /// A plain auto-property that raises no change notification, unlike Text and Description.
        /// </summary>
        public string Id { get; set; }

        public string Text
        {
            get => text;
            set => SetProperty(ref text, value);
        }

        public string Description
        {
            get => description;
            set => SetProperty(ref description, value);
        }

        public string ItemId
        {
            get
            {
                return itemId;
            }
            set
            {
                itemId = value;
                LoadItemId(value);
            }
        }

        /// <summary>
        /// As async void, it is not awaited by the setter, so the fields are filled some time after
        /// ItemId is assigned. Any failure, including a null item, is caught and ignored, leaving
        /// the previous values in place.
        /// </summary>
        public async void LoadItemId(string itemId)
        {
            try
            {
                var item = await DataStore.GetItemAsync(itemId);
                Id = item.Id;
                Text = item.Text;
                Description = item.Description;
            }
            catch (Exception)
            {
            }
        }

        public ItemDetailViewModel()
        {
        }
    }
}
