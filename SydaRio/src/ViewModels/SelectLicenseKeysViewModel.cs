/*
 * Drives the page where a license key is picked for each controller. Init rebuilds the rows, but
 * only when key selection is enabled. It then takes the free or reset licenses in stock from the
 * DRM repository. It adds a row for each configured license entry whose count is exactly one and
 * whose article is found and not flexible. CommitSelections clears the workflow's stored key
 * selections and writes back one entry per row and controller, and Accept commits and always lets
 * the wizard move on.
 */
using System.Collections.Generic;
using System.Linq;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Communication.Drm;
using SydaRio.Workflow;

namespace SydaRio.ViewModels
{
  public class SelectLicenseKeysViewModel : SydaRioPageViewModel
  {
    public SelectLicenseKeysViewModel(DrmIntegration drm)
    {
      _drm = drm;
    }

    public override void Init(Step<SydaRioStep> step)
    {
      base.Init(step);

      // Replaced on every Init, so a repeated Init starts without old rows, and the list stays
      // empty when key selection is disabled.
      _licenses = new List<SelectLicenseKeysLicenseViewModel>();

      if (Workflow.Data.LicenseKeySelection.IsSelectLicenseKeysEnabled)
      {
        var stockLicenses = _drm.LicenseRepository.GetLicenses().Where(l =>
          l.Status == LicenseStatus.Free ||
          l.Status == LicenseStatus.Reset).ToList();

        foreach (var license in Workflow.Data.Configuration.LicensesSection.GetLicenses().Where(x => x.Count == 1))
        {
          var licenseArticle = _drm.FindArticle(license.ArticleNumber);
          if (licenseArticle != null && !licenseArticle.IsFlexible)
          {
            // Each row only gets stock keys whose article number matches this article.
            _licenses.Add(new SelectLicenseKeysLicenseViewModel(licenseArticle,
              stockLicenses.Where(l => l.ArticleNumber == licenseArticle.ArticleNumber),
              Workflow.Data));
          }
        }
      }
      
      OnPropertyChanged(nameof(Licenses));

      AddButton(PageButtons.Next | PageButtons.Cancel);
    }

    public override void CommitSelections()
    {
      Workflow.Data.LicenseKeySelection.Clear();

      foreach (var license in Licenses)
      {
        foreach (var controller in license.Controllers)
        {
          // A controller with no selected item stores a null key here.
          Workflow.Data.LicenseKeySelection.Set(
            controller.Address,
            license.ArticleNumber,
            controller.SelectedLicenseKey?.LicenseKey);
        }
      }
    }

    public override bool Accept()
    {
      CommitSelections();

      return true;
    }

    private readonly DrmIntegration _drm;
    private List<SelectLicenseKeysLicenseViewModel> _licenses = new List<SelectLicenseKeysLicenseViewModel>();

    public IReadOnlyList<SelectLicenseKeysLicenseViewModel> Licenses => _licenses;
  }
}
