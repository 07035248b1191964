/*
 * Holds the connection factory; Open asks it for an opened connection, which each repository
 * method disposes.
 */
using System.Data;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Data.Repositories;

public abstract class RepositoryBase
{
    protected readonly IDbConnectionFactory Factory;
    protected RepositoryBase(IDbConnectionFactory factory) => Factory = factory;
    protected IDbConnection Open() => Factory.CreateOpenConnection();
}
