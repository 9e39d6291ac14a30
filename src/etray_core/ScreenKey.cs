/*
 * Names the screens; ViewController passes on no key events while End is active.
 */
namespace etray_core {
	public enum ScreenKey { Main, End }
}
