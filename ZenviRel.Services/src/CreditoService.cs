/*
 * Keeps each customer's credit account as a ledger of charge and payment movements in the
 * repository, which also computes balances and the customer list. Before a credit sale,
 * ValidarCargo checks the customer's limit against the current balance. RegistrarCargo records the
 * charge linked to the sale, and RevertirVenta deletes the movements of a sale. Payments are
 * checked for amount and method before they are stored.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Enums;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    // Cuenta por cobrar de clientes (fiado): cargos por ventas a crédito y abonos.
    public class CreditoService
    {
        private readonly ICreditoRepository _repo;
        private readonly IClienteRepository _clientes;

        public CreditoService(ICreditoRepository repo, IClienteRepository clientes)
        {
            _repo = repo;
            _clientes = clientes;
        }

        /// <summary>
        /// The balance is computed by the repository; this class never sums movements itself.
        /// </summary>
        public decimal Saldo(int clienteId) { return _repo.Saldo(clienteId); }

        public List<MovimientoCredito> Movimientos(int clienteId) { return _repo.Movimientos(clienteId); }

        public List<Cliente> Cartera() { return _repo.Cartera(); }

        // Valida límite de crédito antes de un cargo por venta. Lanza si el cliente no permite el monto.
        public void ValidarCargo(int clienteId, decimal monto)
        {
            if (clienteId <= 0) throw new InvalidOperationException("La venta a crédito requiere elegir un cliente.");
            // A zero or negative amount returns at once, after the missing-id check but before the
            // customer is looked up.
            if (monto <= 0) return;
            var cliente = _clientes.ObtenerPorId(clienteId);
            if (cliente == null) throw new InvalidOperationException("El cliente no existe.");
            // A limit of zero or less means no limit is enforced.
            if (cliente.LimiteCredito > 0)
            {
                decimal saldoNuevo = _repo.Saldo(clienteId) + monto;
                // Half a cent of tolerance absorbs rounding. With a limit of 1000 and a balance of
                // 900, an amount of 100.004 gives 1000.004 and passes, while 100.01 throws.
                if (saldoNuevo > cliente.LimiteCredito + 0.005m)
                    throw new InvalidOperationException("Se rebasa el límite de crédito de " + cliente.Nombre
                        + " (" + Money(cliente.LimiteCredito) + "). Saldo quedaría en " + Money(saldoNuevo) + ".");
            }
        }

        public decimal RegistrarCargo(int clienteId, int ventaId, decimal monto, int usuarioId)
        {
            // No limit check happens here; ValidarCargo is the separate step that does it. The
            // returned value comes from the repository.
            return _repo.Registrar(new MovimientoCredito
            {
                ClienteId = clienteId,
                VentaId = ventaId,
                Tipo = "cargo",
                Monto = monto,
                Fecha = DateTime.Now,
                UsuarioId = usuarioId,
                Nota = null
            });
        }

        public decimal RegistrarAbono(int clienteId, decimal monto, int usuarioId, string nota)
        {
            // Short form for a cash payment that is not linked to a cash session.
            return RegistrarAbono(clienteId, monto, usuarioId, nota, MetodoPago.Efectivo, null);
        }

        public decimal RegistrarAbono(int clienteId, decimal monto, int usuarioId, string nota,
                                      MetodoPago metodo, int? cajaSesionId)
        {
            if (clienteId <= 0) throw new InvalidOperationException("Elige un cliente.");
            // The amount must have at most two decimals. 50.25 passes, but 50.255 rounds to 50.26,
            // does not match, and throws.
            if (monto <= 0 || decimal.Round(monto, 2) != monto) throw new ArgumentException("Captura un abono mayor a cero con hasta dos decimales.");
            string texto;
            // Only the three listed methods are accepted. Any other enum value throws before
            // anything is stored.
            switch (metodo)
            {
                case MetodoPago.Efectivo: texto = "efectivo"; break;
                case MetodoPago.Tarjeta: texto = "tarjeta"; break;
                case MetodoPago.Transferencia: texto = "transferencia"; break;
                default: throw new ArgumentException("Elige un medio de pago válido para el abono.");
            }
            return _repo.Registrar(new MovimientoCredito
            {
                ClienteId = clienteId,
                Tipo = "abono",
                Monto = monto,
                Fecha = DateTime.Now,
                UsuarioId = usuarioId,
                Nota = string.IsNullOrWhiteSpace(nota) ? "Abono" : nota.Trim(),
                MetodoPago = texto,
                CajaSesionId = metodo == MetodoPago.Efectivo ? cajaSesionId : null
            });
        }

        public void RevertirVenta(int ventaId)
        {
            _repo.EliminarPorVenta(ventaId);
        }

        public decimal CargoDeVenta(int ventaId)
        {
            return _repo.CargoDeVenta(ventaId);
        }

        /// <summary>
        /// Uses the current culture's N2 grouping with a fixed dollar sign, so 1234.5 shows as
        /// "$1,234.50" under a culture that groups with commas.
        /// </summary>
        private static string Money(decimal v) { return "$" + v.ToString("N2"); }
    }
}
