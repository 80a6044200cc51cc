/*
 * Builds one license article's row for the license-key page: a title from the article number and
 * description, and one controller view model per workflow controller. Each controller is offered
 * the keys of the given licenses and starts from the workflow's stored selection for that
 * controller address and article. The row then watches every controller's selection, so that a
 * manually chosen key stays with just one controller.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Workflow;

namespace SydaRio.ViewModels
{
  public class SelectLicenseKeysLicenseViewModel
  {
    public SelectLicenseKeysLicenseViewModel(ILicenseArticle article, IEnumerable<ILicense> licenses, WorkflowData data)
    {
      Title = $"{article.ArticleNumber} - {article.ArticleDescription}";
      ArticleNumber = article.ArticleNumber;

      Controllers = data.Controllers.Select(c => new SelectLicenseKeysControllerViewModel(
        c,
        licenses.Select(l => l.LicenseKey),
        data.LicenseKeySelection.Get(c.Address, article.ArticleNumber)
      )).ToList();

      foreach (var controller in Controllers)
      {
        controller.PropertyChanged += ControllerOnPropertyChanged;
      }
    }

    private void ControllerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(SelectLicenseKeysControllerViewModel.SelectedLicenseKey))
      {
        var controller = (SelectLicenseKeysControllerViewModel) sender;
        if (!controller.SelectedLicenseKey.IsAutomatic)
        {
          //No automatic license, we need to check if another item has the same key and reset if it has
          foreach (var c in Controllers.Where(c => c != controller))
          {
            if (c.SelectedLicenseKey.LicenseKey == controller.SelectedLicenseKey.LicenseKey)
            {
              // Another controller holding the same manual key falls back to the first entry of
              // its own LicenseKeys list.
              c.SelectedLicenseKey = c.LicenseKeys.First();
            }
          }
        }
      }
    }


    public string Title { get; }
    public string ArticleNumber { get; }
    public IReadOnlyList<SelectLicenseKeysControllerViewModel> Controllers { get; }
  }
}
