/*
 * Builds what a tool window binds to: the brand, a licensing view model made from the brand and
 * optional trial counter, and a numbered step list in which at most one step is active; derived
 * classes move that mark through HighlightStep.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BriroNor.Core.Licensing;

namespace BriroNor.UI.ViewModels;

public sealed partial class StepVm : ObservableObject
{
    public required int Number { get; init; }
    public required string Label { get; init; }
    [ObservableProperty] private bool _isActive;
}

/// <summary>
/// What a tool window binds to: the brand, the welcome strip, the numbered
/// step grid, and the embedded licensing flow.
/// </summary>
public abstract partial class ToolShellViewModel : ObservableObject
{
    protected ToolShellViewModel(Branding brand, IEnumerable<string> steps, TrialCounter? trial = null)
    {
        Brand = brand;
        Licensing = new LicenseViewModel(brand, trial);

        // Steps are numbered from 1 in the order given, so labels A, B, C become steps 1, 2, 3.
        int i = 1;
        foreach (var label in steps)
        {
            Steps.Add(new StepVm { Number = i++, Label = label });
        }

        // Marks the first step active at start; with no steps, nothing is marked.
        HighlightStep(0);
    }

    public Branding Brand { get; }
    public LicenseViewModel Licensing { get; }
    public ObservableCollection<StepVm> Steps { get; } = [];

    public string WelcomeText => $"WELCOME TO {Brand.ProductName.ToUpperInvariant()}";

    /// <summary>
    /// Takes a zero-based index; an out-of-range index leaves every step inactive.
    /// </summary>
    protected void HighlightStep(int index)
    {
        for (int i = 0; i < Steps.Count; i++)
        {
            Steps[i].IsActive = i == index;
        }
    }

    [RelayCommand]
    private void OpenWebsite() => Shell.Open(Brand.Website);
}
