/*
 * Inserts or updates Instructions records, pushing new execution params onto pending automatic
 * queue entries, and detects name clashes within an assembly and source.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Abstractions.Repository;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;

namespace Aldavo.Labs.Beehive.GroundControl.Repositories;

public class BeehiveInstructionsRepository : BaseRepository<Instructions, ApiaryContext>
{
    private readonly BeehivesRepository _beehivesRepository;
    
    public BeehiveInstructionsRepository(IServiceProvider serviceProvider, BeehivesRepository beehivesRepository) 
        : base(serviceProvider)
    {
        _beehivesRepository = beehivesRepository;
    }

    public async Task<Instructions> UpsertAsync(Instructions instructions)
    {
        // Called only for its get-or-create effect on the assembly's Beehive row; the result is
        // discarded.
        await _beehivesRepository.GetByAssemblyAsync(instructions.Assembly);
        // The filtered Include loads only queue entries still Enqueueing, so entries in other
        // states keep their params.
        Instructions? existing = await DbContext.Instructions
            .Include(i => i.Queue.Where(q => q.State == EnqueuedInstructionsState.Enqueueing))
            .FirstOrDefaultAsync(i => i.Id == instructions.Id);
        
        if (existing is not null)
        {
            // As this is expected to be launched by an automatic discovery.
            // We want to propagate the new execution params to all ENQUEUED instructions in which they are "automatic" ones.
            foreach (EnqueuedInstructions queued in existing.Queue.Where(q => q is { IsManualRun: false, IsCliReservedRun: false }))
            {
                queued.ExecutionParams = instructions.ExecutionParams;
            }
            
            // Detaching affects only the parent; the loaded queue entries stay tracked, so their
            // edits are still saved. Marking Modified then writes every property of the mapped
            // record.
            DbContext.Entry(existing).State = EntityState.Detached;
            existing = Mapper.Map(instructions, existing);
            // Set explicitly so the incoming value is saved, whatever the mapping does with it.
            existing.LastExecutionDate = instructions.LastExecutionDate;
            DbContext.Entry(existing).State = EntityState.Modified;
        }
        else
        {
            await DbContext.Instructions.AddAsync(instructions);
        }

        await DbContext.SaveChangesAsync();
        // Returns the caller's object in both branches.
        return instructions;
    }

    public Task<bool> IsDuplicatedNameAsync(Instructions instructions)
    {
        // Excluding the same Id keeps an update from clashing with itself.
        return DbContext.Instructions.AnyAsync(i => i.Id != instructions.Id && i.Assembly == instructions.Assembly && i.Source == instructions.Source && i.Name == instructions.Name);
    }
}
