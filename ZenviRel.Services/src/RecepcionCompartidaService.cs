/*
 * Guards and records shared goods-receiving sessions, which are held by a repository built on the
 * same connection factory. Each public entry point re-checks that the session user is still active
 * in the database and still holds "compras.administrar". Before any change to a reception, the
 * service builds an OperacionRed with a fresh id, the user, the machine name and a hash of the
 * call's arguments. That OperacionRed goes to the repository with the change. Scanning resolves a
 * code to exactly one product, either by the GTIN inside a GS1 code or by barcode or SKU, before
 * adding a line.
 */
using ZenviRel.Core;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using ZenviRel.Data.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace ZenviRel.Services
{
    public sealed class RecepcionCompartidaService
    {
        private readonly IDbConnectionFactory factory;
        private readonly RecepcionCompartidaRepository repo;
        private readonly AppSession session;
        private readonly AuthService auth;
        private readonly UsuarioService usuarios;
        private readonly ProductoService productos;

        public RecepcionCompartidaService(IDbConnectionFactory factory, AppSession session,
                                          AuthService auth, UsuarioService usuarios,
                                          ProductoService productos)
        {
            this.factory = factory;
            repo = new RecepcionCompartidaRepository(factory);
            this.session = session;
            this.auth = auth;
            this.usuarios = usuarios;
            this.productos = productos;
        }

        /// <summary>
        /// Throws InvalidOperationException with the given message. It does not return false.
        /// </summary>
        public void ComprobarPermiso() => Exigir("compras.administrar", "Tu usuario no tiene permiso para recibir mercancía.");

        /// <summary>
        /// This is the non-throwing version of the alta check. It only tests
        /// "compras.productos.capturar" and does not also require "compras.administrar" as
        /// ComprobarAlta does.
        /// </summary>
        public bool PuedeDarAlta()
        {
            var actual = session.UsuarioActual;
            return actual != null &&
                   usuarios.ObtenerPorId(actual.Id)?.Activo == true &&
                   auth.ObtenerPermisos(actual.Id).Contains("compras.productos.capturar");
        }

        public void ComprobarAlta()
        {
            ComprobarPermiso();
            Exigir("compras.productos.capturar", "Tu usuario no tiene permiso para dar de alta productos desde recepción.");
        }

        public RecepcionCompartida Abrir(int proveedorId, string folio)
        {
            ComprobarPermiso();
            // The repository's Abrir returns an id, and the reception is then reloaded by that id.
            return repo.Obtener(repo.Abrir(proveedorId, folio));
        }

        public List<RecepcionCompartida> Pendientes() { ComprobarPermiso(); return repo.Pendientes(); }

        public RecepcionCompartida Obtener(int id) { ComprobarPermiso(); return repo.Obtener(id); }

        public int Escanear(int id, string codigo)
        {
            // The operation is built first, so a user without permission is rejected before the
            // code is even validated.
            var op = Operacion("reception-scan", new { id, codigo });
            codigo = codigo?.Trim();
            if (string.IsNullOrEmpty(codigo) || codigo.Length > 400)
                throw new ArgumentException("Escanea un código de barras, un código GS1 o un SKU.");
            // If a GS1 code has a GTIN, the lot, expiry date and quantity come from the code
            // itself. The quantity is 1 when the code carries none.
            if (Gs1Parser.TryParse(codigo, out var gs1) && !string.IsNullOrEmpty(gs1.Gtin))
            {
                var producto = productos.ObtenerPorGtin(gs1.Gtin) ?? throw new ArgumentException("El código GS1 no corresponde a un medicamento activo. Agrega su ficha y escanea nuevamente.");
                return repo.Agregar(id, producto.Id, gs1.Cantidad ?? 1m, gs1.Lote, gs1.Caducidad, op);
            }
            // Codes that are not GS1 must be 100 characters or fewer and contain no control
            // characters before they are used in the query.
            if (codigo.Any(char.IsControl) || codigo.Length > 100) throw new ArgumentException("El código de barras no es válido.");
            using var c = factory.CreateOpenConnection();
            // LIMIT 2 is enough to tell "exactly one" from "ambiguous" without reading every
            // match. Matching is case-insensitive on both barcode and clave.
            var matches = c.Query<Producto>("SELECT id, unidad FROM productos WHERE activo=1 AND (codigo_barras=@codigo COLLATE NOCASE OR clave=@codigo COLLATE NOCASE) LIMIT 2", new { codigo }).AsList();
            if (matches.Count != 1) throw new ArgumentException(matches.Count == 0 ? "El código no corresponde a un producto activo." : "Hay varias fichas con ese código. Elige el producto en Buscar producto.");
            var p = matches[0];
            // Products sold by bulk (granel) are added with quantity 0, so the weight is entered
            // later. Other products start at 1, with an empty lot and no expiry date.
            return repo.Agregar(id, p.Id, p.Unidad == "granel" ? 0m : 1m, "", null, op);
        }

        /// <summary>
        /// Manual additions always start at quantity 0.
        /// </summary>
        public int Agregar(int id, int productoId, string lote, DateTime? caducidad) =>
            repo.Agregar(id, productoId, 0m, lote, caducidad,
                         Operacion("reception-add", new { id, productoId, lote, caducidad }));

        /// <summary>
        /// The caller's revision is passed through with the change. The action is recorded as a
        /// removal or a line edit depending on quitar.
        /// </summary>
        public int CambiarPartida(int id, int revision, int partida, decimal cantidad,
                                  decimal costo, bool quitar) =>
            repo.CambiarPartida(id, revision, partida, cantidad, costo, quitar,
                Operacion(quitar ? "reception-remove" : "reception-line",
                          new { id, revision, partida, cantidad, costo }));

        public int Confirmar(int id, int revision, bool actualizarCosto) =>
            repo.Confirmar(id, revision, actualizarCosto,
                           Operacion("reception-confirm", new { id, revision, actualizarCosto }));

        /// <summary>
        /// Every check reloads the user so that a deactivated account is refused even while its
        /// session is still open. On success it returns the user id.
        /// </summary>
        private int Exigir(string permiso, string mensaje)
        {
            var actual = session.UsuarioActual;
            if (actual == null || usuarios.ObtenerPorId(actual.Id)?.Activo != true || !auth.ObtenerPermisos(actual.Id).Contains(permiso))
                throw new InvalidOperationException(mensaje);
            return actual.Id;
        }

        private OperacionRed Operacion<T>(string accion, T datos)
        {
            return new OperacionRed
            {
                Id = Guid.NewGuid().ToString("N"), Accion = accion, UsuarioId = Exigir("compras.administrar", "Tu usuario no tiene permiso para recibir mercancía."),
                Equipo = Environment.MachineName, Contenido = Dalrarel.Access.AccessTokens.Hash(datos.ToString())
            };
        }
    }
}
