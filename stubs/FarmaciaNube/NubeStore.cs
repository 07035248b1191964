// Stand-in for the maker's farmacia-nube servers: the state they share (owner accounts, businesses,
// branches and linked devices). Each module keeps its own further state in its own part of this class.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FarmaciaNube
{
    public sealed partial class NubeStore
    {
        public sealed class Account { public string Id; public string Email; public string PasswordHash; public string PasswordSalt; }
        public sealed class Business { public string Id; public string AccountId; public string Name; }
        public sealed class Branch { public string Id; public string BusinessId; public string Name; public string DatabaseId; public int Generation; public string PrimaryDeviceId; }
        public sealed class Device { public string Id; public string Token; public string AccountId; public string BusinessId; public string BranchId; public int Generation; }

        public readonly List<Account> Accounts = new List<Account>();
        public readonly List<Business> Businesses = new List<Business>();
        public readonly List<Branch> Branches = new List<Branch>();
        public readonly List<Device> Devices = new List<Device>();

        public static string NewId() => Guid.NewGuid().ToString("N");

        /// <summary>The linked device a bearer token belongs to, or a 401.</summary>
        public Device DeviceFor(string token)
        {
            var device = string.IsNullOrEmpty(token) ? null : Devices.FirstOrDefault(d => d.Token == token);
            if (device == null) throw new NubeException(401, "El equipo no está vinculado.");
            return device;
        }

        public Branch BranchOf(Device device) => Branches.First(b => b.Id == device.BranchId);
        public bool IsPrimary(Device device) => BranchOf(device).PrimaryDeviceId == device.Id && BranchOf(device).Generation == device.Generation;
    }
}
