/*
 * Looks up Beehive records by assembly name, so that an assembly has a row before its instructions
 * are saved.
 */
using System;
using System.Threading.Tasks;
using Aldavo.Labs.Abstractions.Repository;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.GroundControl.Repositories;

public class BeehivesRepository : BaseRepository<Aldavo.Labs.Beehive.ApiaryEntities.Entities.Beehive, ApiaryContext>
{
    public BeehivesRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }
    
    public Task<Aldavo.Labs.Beehive.ApiaryEntities.Entities.Beehive> GetByAssemblyAsync(string assembly)
    {
        // Passes a filter on Assembly and a factory that sets Assembly, so a created record
        // matches the same filter.
        return GetOrCreateAsync(
            filter: b => b.Assembly == assembly,
            entityFactory: b =>
            {
                b.Assembly = assembly;
            }
        );
    }
}
