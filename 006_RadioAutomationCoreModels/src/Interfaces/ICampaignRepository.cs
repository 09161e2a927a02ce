/*
 * Storage contract for campaigns and their commercial spots. Campaigns can be listed all at once
 * or as those active on a date, added with an int result, updated or deleted by id. Spots get the
 * same operations per campaign.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ICampaignRepository
{
    Task<IReadOnlyList<Campaign>> GetAllAsync();
    Task<IReadOnlyList<Campaign>> GetActiveAsync(DateTime date);
    Task<int> AddAsync(Campaign campaign);
    Task UpdateAsync(Campaign campaign);
    Task DeleteAsync(int id);
    Task<IReadOnlyList<CommercialSpot>> GetSpotsAsync(int campaignId);
    Task<int> AddSpotAsync(CommercialSpot spot);
    Task UpdateSpotAsync(CommercialSpot spot);
    Task DeleteSpotAsync(int spotId);
}
