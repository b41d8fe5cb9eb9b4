/*
 * A plain holder of a user's team number, id and name; ToString renders all three.
 */
namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public sealed class UserInfo
    {
        public int TeamId { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return $"User: {this.Name}: {this.Id}. Team: {this.TeamId}";
        }
    }
}
