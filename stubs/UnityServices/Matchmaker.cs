// Stand-in for Unity Gaming Services matchmaker (Unity.Services.Matchmaker): tickets assigned to a game server the host registered on this machine.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Matchmaker.Models;

namespace Unity.Services.Matchmaker.Models
{
    public class Player
    {
        public string Id { get; }
        public object CustomData { get; }

        public Player(string id, object customData = null)
        {
            Id = id;
            CustomData = customData;
        }
    }

    public class CreateTicketResponse
    {
        public string Id { get; }

        public CreateTicketResponse(string id)
        {
            Id = id;
        }
    }

    public class TicketStatusResponse
    {
        public Type Type { get; }
        public object Value { get; }

        public TicketStatusResponse(object value)
        {
            Value = value;
            Type = value?.GetType();
        }
    }

    public class MultiplayAssignment
    {
        public enum StatusOptions
        {
            Timeout,
            Failed,
            InProgress,
            Found
        }

        public StatusOptions Status { get; set; }
        public string Ip { get; set; }
        public int? Port { get; set; }
        public string Message { get; set; }
    }
}

namespace Unity.Services.Matchmaker
{
    public class CreateTicketOptions
    {
        public string QueueName { get; }
        public Dictionary<string, object> Attributes { get; }

        public CreateTicketOptions(string queueName = null, Dictionary<string, object> attributes = null)
        {
            QueueName = queueName;
            Attributes = attributes;
        }
    }

    public class MatchmakerService
    {
        private readonly Dictionary<string, List<Models.Player>> _tickets = new Dictionary<string, List<Models.Player>>();
        private int _nextTicket;
        private string _ip;
        private int _port;

        public static MatchmakerService Instance { get; internal set; } = new MatchmakerService();

        // Host: the queue (pool) the last ticket was created in.
        public string LastQueueName { get; private set; }

        // Host: the game server (on this machine) that tickets are assigned to. Without one a ticket times out.
        public void SetAllocation(string ip, int port)
        {
            _ip = ip;
            _port = port;
        }

        public Task<CreateTicketResponse> CreateTicketAsync(List<Models.Player> players, CreateTicketOptions options)
        {
            if (players == null || players.Count == 0)
            {
                return Task.FromException<CreateTicketResponse>(new ArgumentException("A ticket needs at least one player"));
            }

            string id = $"ticket-{++_nextTicket}";
            LastQueueName = options?.QueueName;
            _tickets[id] = players;
            return Task.FromResult(new CreateTicketResponse(id));
        }

        public Task<TicketStatusResponse> GetTicketAsync(string ticketId)
        {
            // Answers at once, never with InProgress: Found when SetAllocation has given a server,
            // Timeout otherwise. The real matchmaker reports InProgress while it searches.
            var assignment = !_tickets.ContainsKey(ticketId)
                ? new MultiplayAssignment { Status = MultiplayAssignment.StatusOptions.Failed, Message = "Ticket not found" }
                : _ip == null
                    ? new MultiplayAssignment { Status = MultiplayAssignment.StatusOptions.Timeout, Message = "No server available" }
                    : new MultiplayAssignment { Status = MultiplayAssignment.StatusOptions.Found, Ip = _ip, Port = _port };
            return Task.FromResult(new TicketStatusResponse(assignment));
        }
    }
}
