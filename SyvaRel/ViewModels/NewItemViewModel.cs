/*
 * A form for creating an item. Save is allowed only while both Text and Description contain
 * non-blank text, and after saving or cancelling the page navigates back one level.
 */
using System;
using SyvaRel.Models;
using Microsoft.Maui.Controls;


namespace SyvaRel.ViewModels
{
    public class NewItemViewModel : BaseViewModel
    {
        private string text;
        private string description;

        public NewItemViewModel()
        {
            SaveCommand = new Command(OnSave, ValidateSave);
            CancelCommand = new Command(OnCancel);
            // Any property change makes the command re-query ValidateSave, so the Save button
            // enables as soon as both fields are filled.
            this.PropertyChanged +=
                (_, __) => SaveCommand.ChangeCanExecute();
        }

        private bool ValidateSave()
        {
            // This reads the backing fields: Text "a" with Description "  " gives false, because
            // whitespace-only counts as blank.
            return !String.IsNullOrWhiteSpace(text)
                && !String.IsNullOrWhiteSpace(description);
        }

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

        public Command SaveCommand { get; }
        public Command CancelCommand { get; }

        private async void OnCancel()
        {
            // This will pop the current page off the navigation stack
            await Shell.Current.GoToAsync("..");
        }

        private async void OnSave()
        {
            // Each new item gets a fresh GUID string as its Id.
            Item newItem = new Item()
            {
                Id = Guid.NewGuid().ToString(),
                Text = Text,
                Description = Description
            };

            // The store call is awaited first, so navigation back happens only after the add
            // completes.
            await DataStore.AddItemAsync(newItem);

            // This will pop the current page off the navigation stack
            await Shell.Current.GoToAsync("..");
        }
    }
}
