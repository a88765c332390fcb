/*
 * Queries the Windows Store license for the running app and reduces it to one cached status code,
 * a trial start and a subscription expiration. Callers must await UpdateAsync first; until then
 * the status stays Unknown and both dates stay at MinValue, so no subscription or trial is
 * reported. The update checks the base license, then add-on subscriptions, then derives a fixed
 * 168-hour trial from the earliest SKU acquisition date; the query methods read only the cached
 * fields and the clock.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Windows.Services.Store;

namespace Drabedex
{
    public class IChStoreSubscription
    {
	    private const double _CONST_dTrialMaxHours = 168.0;

	    public IChStoreSubscription()
	    {
	    }

	    public enum EnumStatusCode
	    {
		    Unknown,
		    SubscriptionActive,
		    SubscriptionExpired,
		    TrialValid,
		    TrialExpired,
		    NoAppUseEntitlement,
		    StoreError
	    }
	
	    private EnumStatusCode m_enStatusCode = EnumStatusCode.Unknown;
	    private DateTimeOffset m_dtoTrialStart = DateTimeOffset.MinValue;
	    private DateTimeOffset m_dtoSubscriptionExpiration = DateTimeOffset.MinValue;

	    public EnumStatusCode StatusCode => m_enStatusCode;

	    public bool IsSubscriptionActive()
	    {
		    // Status alone is not enough because it was cached at the last update; the expiration
		    // is rechecked against the clock so a subscription that lapsed since then reads as
		    // inactive.
		    return (
			    (m_enStatusCode == EnumStatusCode.SubscriptionActive) &&
			    (DateTimeOffset.Now <= m_dtoSubscriptionExpiration)
		    );
	    }

        public double GetTrialRemainingHours()
        {
            if (m_dtoTrialStart <= DateTimeOffset.MinValue)
            {
                return 0.0;
            }
            DateTimeOffset dtoNow = DateTimeOffset.Now;
            // A start in the future falls through to 0. Example: a start 48 hours ago gives 168 −
            // 48 = 120 hours; a start 200 hours ago exceeds the limit and returns 0.
            if (dtoNow >= m_dtoTrialStart)
            {
                TimeSpan maxTrialPeriod = TimeSpan.FromHours(_CONST_dTrialMaxHours);
                TimeSpan timeTrialUsed = dtoNow - m_dtoTrialStart;
                if (timeTrialUsed < maxTrialPeriod)
                {
                    return (maxTrialPeriod - timeTrialUsed).TotalHours;
                }
            }

            return 0.0;
        }

	    public bool VerifyTrialPeriod()
	    {
            double dRemainingHours = GetTrialRemainingHours();
		    return (dRemainingHours > 0.0) && (dRemainingHours < _CONST_dTrialMaxHours);
	    }

	    public bool IsTrialValid(out double dTrialRemainingHours)
	    {
		    if (m_enStatusCode == EnumStatusCode.TrialValid)
		    {
			    dTrialRemainingHours = GetTrialRemainingHours();
			    return true;
		    }
		    dTrialRemainingHours = 0.0;
		    return false;
	    }


	    private async Task DoUpdateAsync()
	    {
		    StoreContext objStore = StoreContext.GetDefault();

		    StoreAppLicense objLicense = await objStore.GetAppLicenseAsync();

		    m_enStatusCode = EnumStatusCode.Unknown;
		    m_dtoTrialStart = DateTimeOffset.MinValue;
		    m_dtoSubscriptionExpiration = DateTimeOffset.MinValue;

		    if (!objLicense.IsActive)
		    {
			    m_enStatusCode = EnumStatusCode.NoAppUseEntitlement;
			    return;
		    }

		    DateTimeOffset dtoNow = DateTimeOffset.Now;

		    // Each add-on overwrites the stored expiration; the first that is active and unexpired
		    // wins, otherwise the status ends SubscriptionExpired with the expiration of the last
		    // add-on visited.
		    foreach (KeyValuePair<string, StoreLicense> kvpStoreLicense in objLicense.AddOnLicenses)
		    {
			    StoreLicense objStoreLicense = kvpStoreLicense.Value;
			    m_dtoSubscriptionExpiration = objStoreLicense.ExpirationDate;
			    if (objStoreLicense.IsActive &&
				    (dtoNow <= objStoreLicense.ExpirationDate)
			    )
			    {
				    m_enStatusCode = EnumStatusCode.SubscriptionActive;
				    return;
			    }
			    m_enStatusCode = EnumStatusCode.SubscriptionExpired;
		    }

            // Still Unknown only when there were no add-on licenses at all, so the trial is
            // evaluated only for users without any subscription entry.
            if (m_enStatusCode == EnumStatusCode.Unknown)
		    {
			    StoreProductResult objStoreProductResult = await objStore.GetStoreProductForCurrentAppAsync();
			    StoreProduct objStoreProduct = objStoreProductResult.Product;
			    if (objStoreProduct == null)
			    {
				    m_enStatusCode = EnumStatusCode.StoreError;
				    return;
			    }

                // MaxValue is kept if no SKU has collection data, which then fails the check
                // against now and ends in TrialExpired.
                DateTimeOffset dtoEarliestTrialAcquisitionDate = DateTimeOffset.MaxValue;
                foreach (StoreSku objStoreSku in objStoreProduct.Skus)
                {
                    StoreCollectionData objStoreCollectionData = objStoreSku.CollectionData;
                    if (
                        (objStoreCollectionData != null) &&
                        (objStoreCollectionData.AcquiredDate < dtoEarliestTrialAcquisitionDate)
                    )
                    {
                        dtoEarliestTrialAcquisitionDate = objStoreCollectionData.AcquiredDate;
                    }
                }

                if (dtoEarliestTrialAcquisitionDate <= dtoNow)
                {
                    m_dtoTrialStart = dtoEarliestTrialAcquisitionDate;
                    if (VerifyTrialPeriod())
                    {
                        m_enStatusCode = EnumStatusCode.TrialValid;
                        return;
                    }
                }

                // Reached for a future start, no acquisition data or an elapsed trial; the start
                // is reset so GetTrialRemainingHours returns 0.
                m_enStatusCode = EnumStatusCode.TrialExpired;
                m_dtoTrialStart = DateTimeOffset.MinValue;
		    }
	    }

	    public async Task UpdateAsync()
	    {
		    try
		    {
			    await DoUpdateAsync();
		    }
		    catch (Exception)
		    {
			    // Any failure, including Store call exceptions, becomes StoreError; the dates keep
			    // whatever DoUpdateAsync had set before it threw.
			    m_enStatusCode = EnumStatusCode.StoreError;
		    }
	    }
    }
}
