/*
 * Builds the license-quantity page. Init lists each article that has free or reset licenses in
 * stock, grouped by article number. It adds rows for articles the workflow already reports but
 * that have no stock, then presets every row's number from the configured license entries. Any
 * row's number change recomputes whether key selection is possible, which needs a non-flexible
 * article selected exactly once. CommitSelections rewrites the configuration's licenses section,
 * the storage target and two workflow flags, and Accept commits and routes to the key-selection
 * step or straight to Ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Communication.Drm;
using SydaRio.ConfigurationFile.LicensesSection;
using SydaRio.Data;
using SydaRio.Drm;
using SydaRio.Properties;
using SydaRio.Workflow;

namespace SydaRio.ViewModels
{
  public class SelectLicensesViewModel : SydaRioPageViewModel
  {
    private static readonly string[] _storageLocations = 
      new[]
      {
        Resources.SelectLicensesViewModel_Location_Device,
        Resources.SelectLicensesViewModel_Location_SdCard
      };

    public SelectLicensesViewModel(DrmIntegration drm)
    {
      _drm = drm;
    }

    public override string MainTitle => Resources.Wizard_MainTitle_SelectLicenses;

    public List<SelectLicenseItem> Licenses { get; private set; }

    public string[] StorageLocations => _storageLocations;

    public int SelectedStorageIndex { get; set; }

    public bool CanSelectStorage { get; set; }

    public bool IsCreateUsageListEnabled { get; set; }

    public bool IsSelectLicenseKeysEnabled { get; set; }

    public bool CanSelectLicenseKeys { get; private set; }

    public override void Init(Step<SydaRioStep> step)
    {
      base.Init(step);

      var maxNumber = Workflow.Data.Controllers.Count;

      // True only for an existing article entry with a count above zero.
      Func<string, bool> LicenseExists = (articleNumber) =>
          Workflow.Data.ExistingLicenseArticles.Any(x => x.Key == articleNumber && x.Value > 0);


      var stockLicenses = _drm.LicenseRepository.GetLicenses().Where(l =>
        l.Status == LicenseStatus.Free ||
        l.Status == LicenseStatus.Reset).ToList();

      // Each group's first license supplies the description and flexibility; a missing ArticleInfo
      // gives an empty description and counts as flexible. For example, three free licenses of one
      // article become one row with 3 as its stock count.
      Licenses = stockLicenses.GroupBy(l => l.ArticleNumber)
        .Select(l => new SelectLicenseItem(maxNumber, l.Key,
          l.First().ArticleInfo?.ArticleDescription ?? "", l.Count(), l.First().ArticleInfo?.IsFlexible ?? true, !LicenseExists(l.Key)))
        .ToList();

      foreach (var existingLicense in Workflow.Data.ExistingLicenseArticles)
      {
        if (!Licenses.Any(x => x.ArticleNumber == existingLicense.Key))
        {
          var article = _drm.FindArticle(existingLicense.Key);
          // An existing article without stock gets a row with a stock count of 0; if the DRM
          // lookup fails, the raw key is kept, the description is empty and the article is treated
          // as flexible.
          Licenses.Add(new SelectLicenseItem(maxNumber, (article != null ? article.ArticleNumber : existingLicense.Key),
            article != null ? article.ArticleDescription : "", 0, (article == null || article.IsFlexible), false));
        }
      }

      foreach (var license in Licenses)
      {
        license.PropertyChanged += (s, e) =>
        {
          if (e.PropertyName == nameof(SelectLicenseItem.SelectedNumber))
          {
            UpdateLicenseKeysInformation();
          }
        };
      }

      UpdateLicenseKeysInformation();

      // Any configured target other than Flash is shown as SdCard, and CommitSelections writes
      // this value back as Target.
      SelectedStorageIndex = Workflow.Data.Configuration.LicensesSection.Target == LicenseTarget.Flash
        ? LicenseTarget.Flash
        : LicenseTarget.SdCard;

      // Like the other pages' choices, the storage can be changed unless the configuration locks it.
      CanSelectStorage = !Workflow.Data.Configuration.LicensesSection.IsEntryLocked("Target");

      IsCreateUsageListEnabled = Workflow.Data.IsCreateUsageListEnabled;

      IsSelectLicenseKeysEnabled = Workflow.Data.LicenseKeySelection.IsSelectLicenseKeysEnabled;

      // Runs after the handlers are attached, so change events raised while presetting numbers
      // also refresh CanSelectLicenseKeys.
      UpdateCountsFromConfiguration();

      OnPropertyChanged(nameof(Licenses));

      AddButton(PageButtons.Next | PageButtons.Cancel);
    }

    private void UpdateLicenseKeysInformation()
    {
      CanSelectLicenseKeys = Licenses.Any(x => !x.IsFlexible && x.SelectedNumber == 1);
      OnPropertyChanged(nameof(CanSelectLicenseKeys));
    }

    private void UpdateCountsFromConfiguration()
    {
      var configuredLicenses = Workflow.Data.Configuration.LicensesSection.GetLicenses()
        .Select(e => new {Entry = e, Type = new OrderNumber(e.ArticleNumber)})
        .ToList();

      foreach (var license in Licenses)
      {
        // Takes the first configured entry that LicenseLocker.MatchesLicense accepts for the row's
        // article; a row with no matching entry is set to 0.
        var entry = configuredLicenses.FirstOrDefault(x => LicenseLocker.MatchesLicense(x.Type, license.ArticleNumber));
        license.SelectedNumber = entry != null ? entry.Entry.Count : 0;
      }
    }

    /// <summary>
    /// Zeroes every row before moving on, so a later commit of this page writes a count of zero for
    /// each article.
    /// </summary>
    public void Skip()
    {
      foreach (var license in Licenses)
      {
        license.SelectedNumber = 0;
      }

      Workflow.GoNext();
    }

    public override void CommitSelections()
    {
      var licensesSection = Workflow.Data.Configuration.LicensesSection;

      // Clearing first drops entries for articles that no longer have a row; every row, including
      // those at zero, is then written again.
      licensesSection.ClearLicenses();

      licensesSection.Target = SelectedStorageIndex;

      foreach (var license in Licenses)
      {
        licensesSection.SetLicense(license.ArticleNumber, license.SelectedNumber);
      }

      Workflow.Data.IsCreateUsageListEnabled = IsCreateUsageListEnabled;
      Workflow.Data.LicenseKeySelection.IsSelectLicenseKeysEnabled = IsSelectLicenseKeysEnabled;
    }

    public override bool Accept()
    {
      CommitSelections();

      // Uses the same test as CanSelectLicenseKeys, plus the enabled flag: only a non-flexible
      // article chosen exactly once needs a specific key.
      if(IsSelectLicenseKeysEnabled && Licenses.Any(l => l.SelectedNumber == 1 && !l.IsFlexible))
      {
        NextStep = SydaRioStep.SelectLicenseKeys;
      }
      else
      {
        NextStep = SydaRioStep.Ready;
      }

      return true;
    }

    private readonly DrmIntegration _drm;
  }
}
