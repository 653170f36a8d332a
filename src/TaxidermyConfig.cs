/*
 * The local settings, kept in the mod config file taxidermy.json on each side. A missing file is
 * written with the defaults.
 */
using Vintagestory.API.Common;

namespace Taxidermy;

public class TaxidermyConfig
{
    private const string FileName = "taxidermy.json";

    /// <summary>Whether the seasonal head tracking may run on this client.</summary>
    public bool SeasonalEffects { get; set; } = true;

    public static TaxidermyConfig Load(ICoreAPI api)
    {
        var config = api.LoadModConfig<TaxidermyConfig>(FileName);
        if (config != null) return config;
        config = new TaxidermyConfig();
        api.StoreModConfig(config, FileName);
        return config;
    }
}
