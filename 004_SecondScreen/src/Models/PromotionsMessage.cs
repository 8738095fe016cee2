/*
 * Messenger message whose value is a MessageType, passed through CommunityToolkit's
 * ValueChangedMessage base constructor.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using SecondScreen.ViewModels;

namespace SecondScreen.Models
{
    public class PromotionsMessage : ValueChangedMessage<MessageType>
    {
        public PromotionsMessage(MessageType type) : base(type) { }
    }
}
