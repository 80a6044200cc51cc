/*
 * Exposes the license repository and looks up license articles, either one by article number or
 * all that share a product code.
 */
using System.Collections.Generic;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Drm;

namespace SydaRio.Communication.Drm
{
    public interface ISydaRioDrmIntegration
    {
        SydaRio.Drm.ILicenseRepository LicenseRepository { get; }
        ILicenseArticle FindArticle(string articleNumber);
        IEnumerable<ILicenseArticle> FindArticles(short productCode);

    }
}
