/*
 * Thin wrappers over DSACore.SelfUpdateController for the REST layer: one reports whether the
 * running version is the latest and whether an update is forced, the other triggers the update.
 */
using System.Collections.Generic;
using DSARestService.ClientModels;

namespace DSARestService
{

    internal class SelfUpdate
    {
        internal SelfUpdateResult IsLatest()
        {
            var result = new SelfUpdateResult();

            var selfUpdateController = new DSACore.SelfUpdateController();
            DSACore.WcfModels.DsaVersionDetails latestDsa;
            result.IsLatest = selfUpdateController.IsLatestDsa(out latestDsa);
            if (!result.IsLatest)
            {
                // latestDsa is read only when not latest; otherwise ForceUpdate keeps its default.
                result.ForceUpdate = latestDsa.IsCriticalUpdate;
            }

            return result;
            
        }

        internal Dictionary<string, bool> Update()
        { 
            var selfUpdateController = new DSACore.SelfUpdateController();
            selfUpdateController.Update();

            // success is true whenever Update returns without throwing.
            return new Dictionary<string, bool>
            {
                {"success", true},
            };
        }

    }
}
