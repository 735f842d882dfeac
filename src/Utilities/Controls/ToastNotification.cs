/*
 * Defines a toast control and a data object that describes one. ToastNotification is backed by
 * XAML and binds to its own dependency properties. It hides the title and the action button when
 * they are empty and animates its opacity in and out. It never removes itself: the close button,
 * the action button and the end of the fade-out all raise CloseRequested, and the subscriber must
 * take the toast away. ToastNotificationData carries the same values plus a duration and a
 * reference to the displayed control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace CalvaVo.Utilities.Controls;

public class ToastNotificationData : ViewModelBase
{
	public string Title { get; set; }

	public string Message { get; set; }

	public string IconSource { get; set; } = "Information";

	public int Duration { get; set; }

	public ToastType ToastType { get; set; }

	public Action ActionButton { get; set; }

	public ToastNotification DisplayedNotification { get; set; }
}

public partial class ToastNotification : UserControl
{
	public static readonly DependencyProperty ToastTypeProperty = DependencyProperty.Register(nameof(ToastType), typeof(ToastType), typeof(ToastNotification), new PropertyMetadata(ToastType.Default));

	public static readonly DependencyProperty ActionButtonProperty = DependencyProperty.Register(nameof(ActionButton), typeof(Action), typeof(ToastNotification), new PropertyMetadata(null, OnActionChanged));

	public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(ToastNotification), new PropertyMetadata(null, OnTitleChanged));

	public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(nameof(Message), typeof(string), typeof(ToastNotification), new PropertyMetadata(null));

	public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(nameof(IconSource), typeof(string), typeof(ToastNotification), new PropertyMetadata("Information", OnIconSourceChanged));

	public static readonly DependencyProperty TitleVisibilityProperty = DependencyProperty.Register(nameof(TitleVisibility), typeof(Visibility), typeof(ToastNotification), new PropertyMetadata(Visibility.Collapsed));

	public event EventHandler CloseRequested;

	public ToastType ToastType
	{
		get => (ToastType)GetValue(ToastTypeProperty);
		set => SetValue(ToastTypeProperty, value);
	}

	public Action ActionButton
	{
		get => (Action)GetValue(ActionButtonProperty);
		set => SetValue(ActionButtonProperty, value);
	}

	public string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	public string Message
	{
		get => (string)GetValue(MessageProperty);
		set => SetValue(MessageProperty, value);
	}

	public string IconSource
	{
		get => (string)GetValue(IconSourceProperty);
		set => SetValue(IconSourceProperty, value);
	}

	public Visibility TitleVisibility
	{
		get => (Visibility)GetValue(TitleVisibilityProperty);
		set => SetValue(TitleVisibilityProperty, value);
	}

	public ToastNotification()
	{
		InitializeComponent();
		// Pointing DataContext at the control itself lets the XAML bind directly to the properties
		// declared here.
		DataContext = this;
	}

	private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		ToastNotification control = (ToastNotification)d;

		// A null or empty title collapses the title; any other text makes it visible.
		control.TitleVisibility = string.IsNullOrEmpty((string)e.NewValue) ? Visibility.Collapsed : Visibility.Visible;
	}

	private static void OnActionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		ToastNotification control = (ToastNotification)d;
		// The action button is shown only while an action delegate is set.
		control.bAction.Visibility = e.NewValue == null ? Visibility.Collapsed : Visibility.Visible;
	}

	private static void OnIconSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
	}

	private void CloseButton_Click(object sender, RoutedEventArgs e)
	{
        // Closing is left to the subscriber; if there is none, the click has no effect.
        CloseRequested?.Invoke(this, EventArgs.Empty);
	}

	private void UserControl_Loaded(object sender, RoutedEventArgs e)
	{
		// Fades from fully transparent to opaque over one second.
		DoubleAnimation fadeInAnimation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1));
		BeginAnimation(OpacityProperty, fadeInAnimation);
	}

	public void AnimateClose()
	{
		// The fade-out lasts two seconds and CloseRequested fires only when it completes, so the
		// control stays in place while it fades.
		DoubleAnimation closeAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(2));

		closeAnimation.Completed += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);

		BeginAnimation(OpacityProperty, closeAnimation);
	}

	/// <summary>
	/// Runs the toast's action, then requests closing; with no action set nothing happens and the
	/// toast stays open.
	/// </summary>
	private void ActionButton_Click(object sender, RoutedEventArgs e)
	{
		Action action = ActionButton;

		if (action == null)
		{
			return;
		}

		action();
		CloseRequested?.Invoke(this, EventArgs.Empty);
	}
}

public enum ToastType
{
	Default,
	Info,
	Warning,
	Error
}
