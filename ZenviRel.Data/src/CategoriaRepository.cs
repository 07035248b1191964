/*
 * Stores product categories in the categorias table through Dapper, opening one connection per
 * call. Deleting is soft: it clears activo, so the row can still be read by id and by
 * Listar(false).
 */
using System.Collections.Generic;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
namespace ZenviRel.Data.Repositories
{
    public class CategoriaRepository:RepositoryBase,ICategoriaRepository
    {
        public CategoriaRepository(IDbConnectionFactory factory):base(factory){}
        /// <summary>
        /// The filter string carries its own trailing space so it joins cleanly before ORDER BY.
        /// Passing false adds no WHERE, so inactive categories are listed too.
        /// </summary>
        public List<Categoria> Listar(bool soloActivas){string w=soloActivas?"WHERE activo = 1 ":"";using(var c=Open())return c.Query<Categoria>("SELECT id, nombre, activo FROM categorias "+w+"ORDER BY nombre").AsList();}
        public Categoria ObtenerPorId(int id){using(var c=Open())return c.QueryFirstOrDefault<Categoria>("SELECT id, nombre, activo FROM categorias WHERE id = @id",new{id});}
        /// <summary>
        /// Returns the new id from last_insert_rowid(), which runs in the same command and on the
        /// same connection as the insert. Activo is written as 1 or 0.
        /// </summary>
        public int Crear(Categoria categoria){using(var c=Open())return c.ExecuteScalar<int>("INSERT INTO categorias (nombre, activo) VALUES (@Nombre, @Activo); SELECT last_insert_rowid();",new{categoria.Nombre,Activo=categoria.Activo?1:0});}
        public void Actualizar(Categoria categoria){using(var c=Open())c.Execute("UPDATE categorias SET nombre = @Nombre, activo = @Activo WHERE id = @Id",new{categoria.Nombre,Activo=categoria.Activo?1:0,categoria.Id});}
        public void Eliminar(int id){using(var c=Open())c.Execute("UPDATE categorias SET activo = 0 WHERE id = @id",new{id});}
    }
}
