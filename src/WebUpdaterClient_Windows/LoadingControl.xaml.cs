/*
 * A WPF user control whose layout is loaded by InitializeComponent; it exposes Duration and
 * SpinnerColor as dependency properties so both can be set, bound or styled from XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WebUpdaterClient_Windows
{
    public partial class LoadingControl : UserControl
    {
        /// <summary>
        /// Registered without a change callback, so setting Duration runs no code in this class;
        /// its default is default(Duration).
        /// </summary>
        public static readonly DependencyProperty DurationProperty =
            DependencyProperty.Register(
                nameof(Duration),
                typeof(Duration),
                typeof(LoadingControl),
                new PropertyMetadata(default(Duration)));

        /// <summary>
        /// Defaults to Brushes.DodgerBlue, a shared frozen brush, so every control left unset uses
        /// the same instance.
        /// </summary>
        public static readonly DependencyProperty SpinnerColorProperty =
            DependencyProperty.Register(
                nameof(SpinnerColor),
                typeof(Brush),
                typeof(LoadingControl),
                new PropertyMetadata(Brushes.DodgerBlue));

        public LoadingControl()
        {
            InitializeComponent();
        }

        public Duration Duration
        {
            // The CLR wrapper only forwards to GetValue and SetValue; WPF bindings and styles call
            // those directly and skip the wrapper, so logic added here would not always run.
            get => (Duration)GetValue(DurationProperty);
            set => SetValue(DurationProperty, value);
        }

        public Brush SpinnerColor
        {
            get => (Brush)GetValue(SpinnerColorProperty);
            set => SetValue(SpinnerColorProperty, value);
        }
    }
}
