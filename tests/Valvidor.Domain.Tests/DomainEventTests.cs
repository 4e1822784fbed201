/*
 * Checks that DomainEventManager.Raise passes an event to each handler a factory supplies: the two
 * ShippedLog handlers given to HandlerFactory each record the raised order ID once.
 */
using System.Collections.Generic;
using Valvidor.Domain.Event;
using Xunit;

namespace Valvidor.Domain.Tests
{
    public class OrderShipped : IDomainEvent
    {
        public int OrderID { get; set; }
    }

    public class ShippedLog : IDomainEventHandler<OrderShipped>
    {
        public List<int> Shipped { get; } = new List<int>();

        public void Handle(OrderShipped args)
        {
            Shipped.Add(args.OrderID);
        }
    }

    /// <summary>
    /// The caller's factory: hands out the handlers it was given for OrderShipped.
    /// </summary>
    public class HandlerFactory : IDomainEventHandlerFactory
    {
        private readonly IDomainEventHandler<OrderShipped>[] handlers;

        public HandlerFactory(params IDomainEventHandler<OrderShipped>[] handlers)
        {
            this.handlers = handlers;
        }

        public IEnumerable<IDomainEventHandler<T>> GetDomainEventHandlersFor<T>(T domainEvent) where T : IDomainEvent
        {
            // The cast holds for OrderShipped, the only event type these tests raise.
            return (IEnumerable<IDomainEventHandler<T>>)this.handlers;
        }
    }

    public class DomainEventTests
    {
        [Fact]
        public void RaiseHandsTheEventToEveryHandler()
        {
            var first = new ShippedLog();
            var second = new ShippedLog();
            // DomainEventHandlerFactory is static, so this assignment is shared by every test in
            // the process.
            DomainEventManager.DomainEventHandlerFactory = new HandlerFactory(first, second);
            DomainEventManager.Raise(new OrderShipped { OrderID = 7 });
            // Each handler received the event exactly once, with OrderID 7.
            Assert.Equal(new[] { 7 }, first.Shipped);
            Assert.Equal(new[] { 7 }, second.Shipped);
        }
    }
}
