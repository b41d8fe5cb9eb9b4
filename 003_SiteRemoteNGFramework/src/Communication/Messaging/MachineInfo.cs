/*
 * A plain holder of a machine's team number, id and name; ToString renders all three.
 */
namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public sealed class MachineInfo
    {
        public int TeamId { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return $"Machine: {this.Name}: {this.Id}. Team: {this.TeamId}";
        }
    }
}
