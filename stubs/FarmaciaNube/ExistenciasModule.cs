// Stand-in for the maker's branch-stock relay (farmacia-local-respaldos/api/v1/inventario-sucursales/):
// a branch's primary asks (search), the relay hands the question to the primary of every other branch of
// the business (work, a long poll), collects their answers (observation) and replies with them. Not the
// maker's service; see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.BranchStock;

namespace FarmaciaNube
{
    public sealed partial class NubeStore
    {
        /// <summary>One branch's part of a search: handed out once, answered once.</summary>
        public sealed class StockJob { public string Id; public string BranchId; public StockQuery Query; public bool Taken; public StockObservation Answer; public string CheckedUtc; }

        public readonly List<StockJob> StockJobs = new List<StockJob>();
    }

    public sealed class ExistenciasModule : INubeModule
    {
        const string Root = "farmacia-local-respaldos/api/v1/inventario-sucursales/";
        /// <summary>The POS gives up on a search after 8.5 s, and on a poll after 30 s.</summary>
        static readonly TimeSpan SearchWait = TimeSpan.FromSeconds(7), PollWait = TimeSpan.FromSeconds(20);
        const int Limit = 12;

        NubeServer server;
        NubeStore store;

        public void Register(NubeServer server)
        {
            this.server = server;
            store = server.Store;
            server.Map("POST", Root + "search", Search);
            server.Map("GET", Root + "work", Work);
            server.Map("POST", Root + "observation", Observation);
        }

        static T Body<T>(NubeRequest request)
        {
            try { return WireJson.Decode<T>(request.Body); }
            catch (InvalidDataException) { throw new NubeException(400, "La solicitud no tiene un formato válido."); }
        }

        NubeStore.Device Primary(NubeRequest request)
        {
            var device = store.DeviceFor(request.BearerToken);
            if (!store.IsPrimary(device)) throw new NubeException(401, "Otra computadora es ahora la principal de esta sucursal.");
            return device;
        }

        /// <summary>Waits (letting the other branches' polls and answers through) until every linked branch answered or time runs out.</summary>
        NubeResponse Search(NubeRequest request)
        {
            var device = Primary(request);
            var query = Body<StockQuery>(request);
            string text = (query.Text ?? "").Trim();
            if (text.Length == 0 || text.Length > 100) throw new NubeException(400, "Escribe el nombre, el código de barras o el SKU del producto.");
            var others = store.Branches.Where(b => b.BusinessId == device.BusinessId && b.Id != device.BranchId).OrderBy(b => b.Name).ToList();
            var jobs = others.Where(b => b.PrimaryDeviceId != null).Select(b => new NubeStore.StockJob
            {
                Id = NubeStore.NewId(), BranchId = b.Id, Query = new StockQuery { Text = text, ExactCode = query.ExactCode }
            }).ToList();
            store.StockJobs.AddRange(jobs);
            server.Say("Existencias: " + store.BranchOf(device).Name + " busca \"" + text + "\" en " + jobs.Count + " sucursal(es)");
            server.Pulse();
            var deadline = DateTime.UtcNow + SearchWait;
            while (jobs.Any(j => j.Answer == null) && DateTime.UtcNow < deadline) server.Wait(deadline - DateTime.UtcNow);
            store.StockJobs.RemoveAll(jobs.Contains);
            var reply = new StockSearchReply
            {
                BusinessId = device.BusinessId, OriginBranchId = device.BranchId,
                Branches = others.Select(b =>
                {
                    var job = jobs.FirstOrDefault(j => j.BranchId == b.Id);
                    return new BranchStock
                    {
                        BranchId = b.Id, BranchName = b.Name,
                        Status = job == null ? "unlinked" : job.Answer != null ? "checked" : "no_response",
                        CheckedUtc = job?.CheckedUtc, More = job?.Answer?.More == true, Items = job?.Answer?.Items ?? new List<StockItem>()
                    };
                }).ToList()
            };
            return NubeResponse.Json(200, WireJson.Encode(reply));
        }

        /// <summary>A branch primary's long poll: the searches waiting for its branch, each handed out once.</summary>
        NubeResponse Work(NubeRequest request)
        {
            var device = Primary(request);
            var deadline = DateTime.UtcNow + PollWait;
            List<NubeStore.StockJob> mine;
            while ((mine = store.StockJobs.Where(j => j.BranchId == device.BranchId && !j.Taken).ToList()).Count == 0 && DateTime.UtcNow < deadline)
                server.Wait(deadline - DateTime.UtcNow);
            foreach (var job in mine) job.Taken = true;
            return NubeResponse.Json(200, WireJson.Encode(new StockWorkList { Jobs = mine.Select(j => new StockWork { Id = j.Id, Query = j.Query, Limit = Limit }).ToList() }));
        }

        /// <summary>404 when the search is gone (timed out) or was already answered.</summary>
        NubeResponse Observation(NubeRequest request)
        {
            var device = Primary(request);
            var answer = Body<StockObservation>(request);
            var job = store.StockJobs.FirstOrDefault(j => j.Id == answer.Id && j.BranchId == device.BranchId && j.Answer == null);
            if (job == null) throw new NubeException(404, "La consulta ya no está abierta.");
            if (answer.Items == null || answer.Items.Count > Limit) throw new NubeException(400, "La respuesta no es válida.");
            job.Answer = answer;
            job.CheckedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            server.Pulse();
            return NubeResponse.Json(200, WireJson.Encode(new CloudReply { State = "ok" }));
        }
    }
}
