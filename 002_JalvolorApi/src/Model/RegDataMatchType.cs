using Jalvolor.Api.Constants;

namespace Jalvolor.Api.Model;

/// <summary>
/// Only None and PathPrefix exist; any other number is outside the defined values.
/// </summary>
public enum RegDataMatchType
{
    /// <summary>
    /// Specifies not to apply any matching of registry operation data. When used, disables use of also 
    /// PathPrefixMinimalLength and PathPrefix strategy fields.
    /// </summary>
    None = 0,
    /// <summary>
    /// Specifies to apply path prefix matching on path strings provided in the registry operation data.
    /// </summary>
	PathPrefix = 1
}
