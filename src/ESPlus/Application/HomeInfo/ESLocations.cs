/*
 * A collection type for ESLocation objects; all of its behavior comes from BOList<ESLocation>.
 */
using ObraVan;

namespace ESPlus.Application.HomeInfo
{
    public class ESLocations : BOList<ESLocation>
    {
        
    }
}
