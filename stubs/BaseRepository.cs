// Stand-in for the maker's repository library (Aldavo.Labs.Abstractions.Repository), which is not
// published: the members that ground control's repositories call, on EF Core. Every write saves.
using System.Linq.Expressions;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Aldavo.Labs.Abstractions.Repository;

public abstract class BaseRepository<TEntity, TContext>
    where TEntity : class, new()
    where TContext : DbContext
{
    protected BaseRepository(IServiceProvider serviceProvider)
    {
        DbContext = serviceProvider.GetRequiredService<TContext>();
    }

    protected TContext DbContext { get; }
    protected IMapper Mapper { get; } = new Mapper();

    public Task<TEntity?> GetOneAsync(Expression<Func<TEntity, bool>> filter)
        => DbContext.Set<TEntity>().FirstOrDefaultAsync(filter);

    public async Task<IEnumerable<TEntity>> GetManyAsync(Expression<Func<TEntity, bool>> filter)
        => await DbContext.Set<TEntity>().Where(filter).ToListAsync();

    public async Task<TEntity> GetOrCreateAsync(Expression<Func<TEntity, bool>> filter, Action<TEntity> entityFactory)
    {
        if (await GetOneAsync(filter) is { } existing)
        {
            return existing;
        }
        var entity = new TEntity();
        entityFactory(entity);
        await DbContext.Set<TEntity>().AddAsync(entity);
        await DbContext.SaveChangesAsync();
        return entity;
    }

    public async Task UpdateOneAsync(Expression<Func<TEntity, bool>> filter, Action<TEntity> entityFactory,
        CancellationToken cancellationToken = default)
    {
        if (await DbContext.Set<TEntity>().FirstOrDefaultAsync(filter, cancellationToken) is { } entity)
        {
            await UpdateOneAsync(entity, entityFactory, cancellationToken);
        }
    }

    public async Task UpdateOneAsync(TEntity entity, Action<TEntity> entityFactory, CancellationToken cancellationToken = default)
    {
        entityFactory(entity);
        DbContext.Update(entity);
        await DbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateManyAsync(Expression<Func<TEntity, bool>> filter, Action<TEntity> entityFactory)
    {
        foreach (var entity in await DbContext.Set<TEntity>().Where(filter).ToListAsync())
        {
            entityFactory(entity);
        }
        await DbContext.SaveChangesAsync();
    }
}
