/*
 * User control whose TicketStatus dependency property picks a visual state on its root grid.
 * Success selects the "Success" state and every other value selects "Warning".
 */
using seltevan.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace seltevan.Views
{
    public partial class TicketFinished : UserControl
    {
        /// <summary>
        /// The default is Success, and the callback runs only on a change, so the default value
        /// alone never triggers a state transition.
        /// </summary>
        public static readonly DependencyProperty TicketStatusProperty =
            DependencyProperty.Register("TicketStatus",
                typeof(TicketStatusEnum), typeof(TicketFinished),
                new PropertyMetadata(TicketStatusEnum.Success, new PropertyChangedCallback(TicketStatusChanged)));

        public const string TicketStatusPropertyName = "TicketStatus";

        public TicketStatusEnum TicketStatus
        {
            get { return (TicketStatusEnum)GetValue(TicketStatusProperty); }
            set { SetValue(TicketStatusProperty, value); }
        }


        private static void TicketStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The property is registered on TicketFinished, so d is always that control here.
            var ticketFinishedView = d as TicketFinished;

            // GoToNewTicketResult
            string state = "Success";
            if (ticketFinishedView.TicketStatus == TicketStatusEnum.Success)
            {
                state = "Success";
            }
            else
            {
                state = "Warning";
            }

            // Passing true plays any defined transitions when moving between states.
            VisualStateManager.GoToElementState(ticketFinishedView.rootGrid, state, true);

        }

        public TicketFinished()
        {
            InitializeComponent();
        }
    }
}
