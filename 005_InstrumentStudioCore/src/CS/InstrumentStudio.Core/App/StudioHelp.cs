/*
 * Holds the built-in help as static data: one array of main-tab pages and one of topic pages, each
 * a Section with a title and ordered step strings. One topic page also carries Link records. All
 * joins the two arrays with tab pages first. Text renders that sequence as numbered plain text,
 * and Troubleshooting picks the one topic with that exact title. The only difference between the
 * two kinds of page at render time is IsTab, which adds " tab" to the heading. Every link address
 * is built from the Site constant.
 */
using System.Linq;

namespace InstrumentStudio.Core.App;

/// <summary>
/// The built-in help for CydeMex Studio and Simulation Panel. One page
/// per tab, with numbered steps, plus topic pages; the troubleshooting page carries
/// links to the website. Kept in plain C# so the help always matches the build.
/// </summary>
public static class StudioHelp
{
    /// <summary>One section of the help: a title and its ordered steps.</summary>
    public sealed record Section(string Tab, string[] Steps, bool IsTab = true, Link[]? Links = null)
    {
        /// <summary>Heading shown above the steps. Tab pages read "Panels tab" etc.</summary>
        public string Heading => IsTab ? $"{Tab} tab" : Tab;
    }

    /// <summary>A clickable link on a help page, e.g. into the hardware documentation.</summary>
    public sealed record Link(string Title, string Url);

    /// <summary>
    /// One-sentence form of the knob explanation, with NiceText as the full paragraph. Both are
    /// public constants, so any other assembly that reads them has the string copied into it at
    /// compile time. Such an assembly keeps the old wording until it is rebuilt after a change
    /// here.
    /// </summary>
    public const string NiceShort = "A NICE knob can turn any selected dial.";

    /// <summary>
    /// The + operators join string literals only, so the compiler folds them into a single
    /// constant. That means this value can be used wherever C# requires a constant, such as an
    /// attribute argument or a switch case. Its channel advice repeats the knob step of the Panels
    /// tab page and the channel check in the Troubleshooting page: one knob stays on Any channel,
    /// while one knob per screen gets that screen's channel through Devices.... Keep all three in
    /// agreement when the wording of any one changes.
    /// </summary>
    public const string NiceText =
        "NICE is the CydeMex control knob: two concentric rotary "
        + "encoders and a push switch, like the knobs on many NAV/COM radios. It plugs "
        + "into a USB port and can control any instrument dial, unless the instrument "
        + "is set to ignore it. Touch a dial on a touch screen or click it with a "
        + "mouse to choose it, then turn the NICE knob and it works as if it were "
        + "wired to that dial. Most pilots fly with one NICE knob for the whole "
        + "cockpit, so leave this set to Any channel and nothing else is needed. If you "
        + "use a NICE knob at each screen, give each one the channel of the screen it "
        + "sits by: press Devices..., or right-click the panel and choose Devices.";

    /// <summary>
    /// Base address for every help link. Because it is a constant, OnlineTroubleshootingUrl and
    /// each Link URL on the Troubleshooting page are fixed at compile time from it, so changing it
    /// here moves all of them together. Addresses written inside step text, such as the store
    /// address in the store page, are plain literals and do not follow this value.
    /// </summary>
    public const string Site = "https://cockpitsoft.example";
    /// <summary>
    /// Built the same way as the first Troubleshooting link, Site plus the knob troubleshooting
    /// fragment, but written as a separate expression. The two strings stay equal only while both
    /// expressions are kept identical. The Troubleshooting property below finds its page with
    /// Single on the exact Tab text. It throws InvalidOperationException if no topic, or more than
    /// one topic, is titled "Troubleshooting". It also searches Topics again on every read.
    /// </summary>
    public const string OnlineTroubleshootingUrl =
        Site + "/hardware/#nice-troubleshooting";

    /// <summary>
    /// The troubleshooting page. "Troubleshooting" is not a main tab in the
    /// Studio or the Panel.
    /// </summary>
    public static Section Troubleshooting =>
        Topics.Single(t => t.Tab == "Troubleshooting");

    /// <summary>
    /// Yields the six tab pages first, then the sixteen topic pages, each group in the order its
    /// array lists them, and Text follows that order. As a property, it creates a new lazy Concat
    /// sequence on each read and touches the arrays only when that sequence is enumerated. So it
    /// always sees the arrays the static initializers produced, even though Topics is declared
    /// above Sections. It hands out the same Section instances the arrays hold, not copies.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<Section> All =>
        Sections.Concat(Topics);

    /// <summary>The whole help as plain text, for the Help "Copy this help" button.</summary>
    public static string Text()
    {
        // One builder gathers the whole help. The Length test below depends on it starting empty,
        // which is what keeps a blank line from appearing before the very first heading.
        var sb = new System.Text.StringBuilder();
        // Walks All, so the copied help lists tab pages before topic pages. Only Heading and Steps
        // are written. The titles and addresses in a section's Links, which only the
        // Troubleshooting page sets, are left out of the plain text entirely.
        foreach (var s in All)
        {
            // Separates sections with exactly one empty line. After the first section the builder
            // always holds at least that section's heading and a newline, so every later section
            // begins with a blank line. The first section, written while the builder is still
            // empty, does not.
            if (sb.Length > 0) sb.AppendLine();
            // Heading adds " tab" only when IsTab is true. For example, the tab page "Mock Flight"
            // prints as "Mock Flight tab", while the topic "Welcome", created with IsTab: false,
            // prints as "Welcome".
            sb.AppendLine(s.Heading);
            // Steps are numbered from 1, not 0, under a two-space indent. The three-step Publish
            // page gives "  1. Pick the instrument...", "  2. Check the name..." and "  3. Build
            // the package...". A section whose Steps array is empty prints its heading and nothing
            // else, while a null Steps array would throw a NullReferenceException on Length here.
            // Numbering restarts for each section.
            for (int i = 0; i < s.Steps.Length; i++)
                sb.AppendLine($"  {i + 1}. {s.Steps[i]}");
        }
        // TrimEnd removes the newline left by the last AppendLine, plus any trailing whitespace at
        // the end of the final step. The returned text therefore ends on the last step's final
        // visible character. If All yielded no sections, the builder stays empty and the result is
        // an empty string.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Non-tab help pages, listed after the tab pages.</summary>
    public static readonly Section[] Topics =
    [
        new("Welcome",
        [
            "CydeMex Studio is where you build, test and fly your own cockpit instruments and panels.",
            "Sample instruments are in the library the first time you start Studio. Pick one and press Run to see it working with Mock Flight values, no simulator needed.",
            "Help > About CydeMex Studio shows your version.",
        ], IsTab: false),

        new("Installing",
        [
            "The Windows installer adds Studio, Simulation Panel and, if you tick it, the X-Plane plugin for the X-Plane folders you choose.",
            "Setup asks: Will you run instruments on other computers in your cockpit? Choose No if everything runs on this computer; nothing else changes. Choose Yes and setup lets other computers on your home network connect to X-Plane and adds Windows Firewall rules for them (Private networks only). Uninstalling removes those rules.",
            "Already have Studio and only need the plugin? Run the X-Plane plugin installer, or use Settings > Simulator plugins in Studio.",
            "File > Create desktop shortcut... adds a desktop icon. In Simulation Panel, File also has Add to Start menu....",
        ], IsTab: false),

        new("Simulator plugins",
        [
            "Open Settings > Simulator plugins... to install or update the X-Plane plugin and the MSFS 2020 / MSFS 2024 add-on.",
            "Start the simulator. The simulator light at the top of Studio turns green when it is connected.",
            "Supported today: X-Plane, MSFS 2020 and MSFS 2024.",
        ], IsTab: false),

        new("Finding instruments",
        [
            "Use the switch at the top left of the library to show Instruments or Panels. Type in the search box, or use the filters for type, kind, price and author.",
            "Tick Superseded to also show older versions that a newer instrument replaces; Open newer version jumps to the replacement.",
            "Library folders... (Settings > Folders... > Library folders...) lists the folders Studio reads. Add or remove folders there, or use the Find instruments on this PC section to search your drives. Studio watches those folders and refreshes the instrument list when instruments are added, removed, or changed — no restart needed. Right-click an instrument on the Instrument tab or in the Panels Instruments list and choose Select folders containing instruments... for the same dialog.",
            "Right-click an item for Show in Explorer, Copy folder location, Open in VS Code, Unpack to Instruments folder... (free .zip packs) or Buy (Premium instruments without a purchase). When a packaged and protected pack is unlocked on this computer, the same menu has Remove from this computer: the pack stays installed and this computer is freed so the purchase can be used on another computer.",
        ], IsTab: false),

        new("Instrument tab extras",
        [
            "Save As... saves a copy under a new name. Undo changes throws away edits you have not saved.",
            "Zoom the preview from 25% to 150%, or choose Fit or Fill display.",
            "The output under the instrument shows script messages and warnings; Copy output and Copy all copy it for a bug report.",
            "Reset to defaults (next to the user properties) sets every user property back to the instrument's default. Ctrl+Z puts your values back.",
            "Browse MSFS variables... helps you pick MSFS variables. Dataref conversions... sets units or overrides for X-Plane datarefs.",
            "Debugging: Help > VS Code setup... checks the tools (Check tools / Get tools). Then press Debug in VS Code to set breakpoints and step through the instrument's script.",
        ], IsTab: false),

        new("X-Plane video streams",
        [
            "An instrument can show a live picture from X-Plane: one of X-Plane's built-in avionics screens, or part of the aircraft's panel.",
            "In the instrument's script, call video_stream_add with a name that starts with xpl/: for example xpl/G1000_PFD_1, xpl/G1000_MFD, xpl/GNS530_1, xpl/CDU739_1 or xpl/MCDU_1 for built-in screens, or xpl/gauges[1] for the aircraft's panel. You can ask for a frame rate, a maximum width and a crop rectangle, so only the part you need is sent.",
            "It needs X-Plane with the Studio plugin installed and connected; it also works when X-Plane is on another computer. Without X-Plane the stream stays black, and the output explains why.",
            "Only names starting with xpl/ come from X-Plane. Anything else is not an X-Plane video stream and stays black.",
        ], IsTab: false),

        new("Panel layout and running panels",
        [
            "On the Panels tab, drag instruments into place and resize them. The background can be transparent, a solid colour or a custom image.",
            "Right-click an instrument for Edit in Instrument tab, Remove from panel, Text scale... and Reset... (user properties only, or user properties and installer settings). Remove from this computer is on that menu when the pack is unlocked on this computer.",
            "Under Aircraft, choose the sims and aircraft the panel is for. Duplicate panel for this aircraft makes a copy for another aircraft.",
            "Press Launch panel to fly with it. Right-click an instrument on the running panel for Remove from this computer when that pack is unlocked on this computer. Right-click the panel for Reload panel, Close this panel and window options such as Keep on top, Click-through and Focusable.",
            "File > Running panels shows what is open; Close all running panels closes them all. A panel runs in only one program at a time.",
        ], IsTab: false),

        new("Controllers, wiring and firmware",
        [
            "On the Hardware tab choose Add hardware... and pick your controller and its port. Supported: NICE knob, ESP32, Raspberry Pi Pico and Pico 2, and Arduino MEGA 2560, MEGA 2560 Pro Mini, Uno, Nano, Leonardo and Micro. Refresh ports looks again.",
            "ESP32: connect by Bluetooth with Bluetooth... (do not pair it in Windows), or over Wi-Fi with Wi-Fi / live view... and Send WiFi settings to controller.",
            "Instrument wiring: add a row for each button, switch or encoder, choose its pin and the instrument input, then Save wiring and Update pin setup. No reflash is needed. Inputs heard shows each press as it arrives.",
            "Firmware: Back up firmware first, then Flash firmware.... Restore firmware... or Restore stock settings undoes it. Export controller saves the controller definition.",
            "Firmware flashing works on Windows and on Linux PCs (64-bit Intel/AMD). It is not available on the Raspberry Pi: flash controllers from a PC, then plug them into the Pi.",
        ], IsTab: false),

        new("Raspberry Pi and Linux",
        [
            "Install the Linux build: linux-x64 for Linux PCs, linux-arm64 for a Raspberry Pi (64-bit Raspberry Pi OS).",
            "Connect to X-Plane on another computer as described in X-Plane on another computer.",
            "On the Raspberry Pi there is no auto-launch tray helper, no startup shortcut, no firmware flashing and no MSFS. Linux PCs can flash controller firmware.",
        ], IsTab: false),

        new("Store, purchases and data",
        [
            "Open the store with the Store button at the top of Studio or Help > Store. The store is https://store.cockpitsoft.example/.",
            "Premium instruments are packaged and protected: ours from the store and those packaged and protected by publishers. They are marked Premium in the library. An instrument the store lists as coming soon shows Coming soon instead, and has no buy button. Without a purchase, a Premium instrument on a launched panel shows a watermarked preview with Buy and Enter order code...; the rest of the panel runs normally, and the instrument starts in place once it is unlocked on this computer. When the pack includes a demo, Demo Flight runs it live for 15 minutes on Basic, Builder, and Publisher, then returns to that preview. Close the panel and open it again to start another 15 minutes. Buy opens the publisher's store when the pack names one, otherwise our store with the pack in the cart. Enter order code... can take the purchase code or a .sislic file.",
            "Setup offers Sample instruments and Premium instruments (both ticked, each with its size). If they were skipped, run setup again and tick them.",
            "Enter order code... installs a .sislic for a packaged and protected pack. The library lock says Unlocked on this computer when that purchase is here, or Purchase needed when it is not. The pack keeps working offline. To use that purchase on another computer, right-click the instrument and choose Remove from this computer. The pack stays installed and will not open here until it is activated again.",
            "Charts and nav data use your data subscription, not a pack .sislic. Account > Set up aviation data... signs in with the email you bought data with (up to 2 computers). Each purchase works on 2 computers. Other computers on the same network can use that subscription without taking one of those 2: on the other computer choose Use a data subscription from another computer on this network. The first time Studio listens for those computers, Windows may ask to allow Studio on the network: check Private networks (home or work) and Allow access, and leave Public unchecked unless you understand the risk. If the computer that signed in frees the subscription, the others stop using the data. Then download data. Cancel stops a download and keeps partial files. When data is locked, Buy data update opens the store checkout for this navigation cycle.",
        ], IsTab: false),

        new("Publishing",
        [
            "Package & Protect... packages and protects an instrument or panel for sale (needs Publisher). On Package & Protect, tick Include full instrument as demo to auto-build demo.zip for Demo Flight before a purchase. Demo Flight runs live under a watermark for 15 minutes on every tier, then shows the watermarked preview. Packaged and protected packs are Premium instruments. Add store_url (https) to info.xml to send Buy to your own store.",
            "Share Free (Pack .zip)... exports a free pack anyone can unpack.",
            "Package & Protect Catalog... packages and protects every instrument under a folder. Finish pending publishing... completes registrations that were put off.",
        ], IsTab: false),

        new("Reset to defaults",
        [
            "Instrument tab: Reset to defaults beside the user properties sets them back to the instrument's defaults (Ctrl+Z undoes it).",
            "Panels tab: right-click an instrument on the panel and choose Reset... to reset its user properties, or its user properties and installer settings.",
            "Text scale...: Reset to 1.0 returns the text to its designed size.",
            "Library folders...: Reset to default puts the folder list back to the standard folders.",
        ], IsTab: false),

        new("Auto-launch panels",
        [
            "Keep CydeMex Studio running in the background. That icon sits in the Windows notification area. It listens for tablets and phones, and when an airplane loads in MSFS 2020, MSFS 2024 or X-Plane it opens each auto-launch panel that matches that airplane, and closes it again when you load an airplane it does not match.",
            "To set up a panel: on the Panels tab, open the panel and press Auto-launch... (Studio asks you to save the panel first if it is new).",
            "Tick Auto-launch this panel. With the sim running and the airplane loaded, press Add current aircraft, or press Add rule, choose the sim and type the airplane. The same airplane list tells Studio which panel to suggest.",
            "Tick Start the auto-launch helper with Windows to start the helper each time you sign in to Windows, then press Save. The helper starts now if it is not already running.",
            "You can also turn this on or off with Settings > Start auto-launch with Windows. It is the same setting as the checkbox in the Auto-launch window. Turning it on starts the helper now; turning it off asks whether to stop the running helper.",
            "To stop it, right-click its icon in the notification area (you may need to press the ^ arrow to see it) and choose Quit. If Start with Windows is on, it starts again the next time you sign in.",
            "X-Plane needs the Studio X-Plane plugin: install it from Settings > Simulator plugins.",
            "MSFS needs SimConnect.dll in the Studio folder. Until Studio includes it, install the free MSFS SDK and copy SimConnect.dll from its SimConnect SDK\\lib folder into the Studio folder. Without it the helper skips MSFS and keeps watching X-Plane.",
        ], IsTab: false),

        new("Text scale for one instrument",
        [
            "Each instrument on a panel can have its own text size. On the Panels tab, right-click the instrument in the panel layout and choose Text scale....",
            "Drag the slider (0.5 to 2.0) or press a preset. When the panel is running, the text changes as you drag. Reset sets it back to 1.0, the size the instrument was designed with. Cancel puts back the value you started with.",
            "The setting belongs to that one copy of the instrument on that panel. It is saved in the panel file, so save the panel to keep it. The same instrument on another panel, or a second copy on this panel, keeps its own text scale.",
            "It multiplies the global text size (settings.json textSizeFactor), so 1.0 means \"use the global size\". Only text gets bigger or smaller; the instrument's size, graphics and touch areas do not change.",
            "Use it when one instrument's labels are hard to read on a small or far-away screen, or when text in an instrument made for another app looks too big or too small. If all instruments look wrong, change the global text size instead.",
        ], IsTab: false),

        new("X-Plane on another computer",
        [
            "Studio and Panel can run on a different computer from X-Plane, for example a second PC or a Raspberry Pi behind your cockpit screens, as long as both are on the same home network.",
            "On the X-Plane computer: install the Studio plugin (Settings > Simulator plugins), start X-Plane, then in X-Plane choose Plugins > CydeMex > Allow other computers to connect (port 4730). The tick is remembered the next time X-Plane starts. You can also tick Allow other computers to connect in Studio's Simulator computer window on that computer.",
            "Windows Firewall on the X-Plane computer: if you answered Yes to Will you run instruments on other computers in your cockpit? in setup, this is done. Otherwise, when you tick Allow other computers to connect in the Simulator computer window, Studio offers Allow through Windows Firewall... (Windows asks for permission); it adds incoming TCP 4730 and 4731 and UDP 4732 on Private networks only. Unticking it offers to remove them. The plugin announces itself on UDP port 4732 so other computers can find it. The iPad Flight Plan Bridge always uses TCP 4731. When Studio is listening for the iPad, the X-Plane plugin leaves that port to Studio and Studio forwards each plan over the plugin connection. When Studio is not listening, the plugin takes port 4731 and the iPad talks to X-Plane directly.",
            "On the instrument computer: click the simulator light (X-Plane not connected) at the top of Studio or Panel, or choose Settings > Simulator computer... in Studio or File > Simulator computer... in Panel. Choose Another computer, then pick the X-Plane computer from the Found on the network list, or type its name or IP address and press Connect.",
            "The light turns green and shows the computer's name when connected. If the X-Plane computer restarts or the network drops, Studio keeps trying and reconnects by itself. Choose This computer to go back to X-Plane on the same computer.",
            "Raspberry Pi: use a 64-bit Raspberry Pi OS and the Linux ARM64 build of Panel, and a wired network if you can. Set the Pi to the X-Plane computer as above. If the computer is not found, type its IP address (shown in the Simulator computer window on the X-Plane computer).",
            "Only allow other computers on a network you trust, such as your home network: anyone on that network could then read and change simulator values.",
            "Flight plans: a ForeFlight .fpl you load on the instrument computer (Load ForeFlight FPL... or Flight Plan Bridge) is passed on to the Studio plugin on the X-Plane computer. X-Plane .fms and MSFS .pln files loaded with Load sim flight plan... are shown in Studio only.",
        ], IsTab: false),
        new(
            "Troubleshooting",
            [
                "NICE knob: check that the NICE knob checkbox on the Panels tab is ticked and the Hardware list shows the NICE knob as Connected. If it says Not connected, press Connect / Find. Touch or click a dial first, then turn the knob. If you use several NICE knobs, check each one's channel under Devices...",
                "Bluetooth: use Bluetooth... on the Hardware tab and don't pair the controller in Windows settings. Plug the USB Bluetooth adapter into a USB 3 port on the back of the PC, not a front-panel port, a USB 2 port or a hub. Keep the controller within a few metres of the adapter.",
                "Controllers: in Add hardware, each COM port shows what answered on it, for example \"NICE knob\" or \"no Studio firmware\". If a controller isn't listed, try another USB cable (some cables only charge), close other programs that use the port, and press Refresh.",
                "Flashing firmware: close any program using the port, pick the controller's port in Add hardware and press Flash. Some controllers reset when the port opens; wait a few seconds and try again if the first attempt fails.",
                "Sims: X-Plane needs the CydeMex plugin (Settings > Simulator plugins). MSFS needs SimConnect.dll in the Studio folder. Check the simulator status at the top right of Studio.",
                "Still stuck? Use Help > Report a bug, or Help > Online troubleshooting guide.",
            ], IsTab: false,
            Links:
            [
                new("NICE knob troubleshooting",
                    Site + "/hardware/#nice-troubleshooting"),
                new("Bluetooth",
                    Site + "/hardware/#bluetooth"),
                new("Controllers",
                    Site + "/hardware/#fixed-devices"),
                new("Flashing firmware",
                    Site + "/hardware/#flash"),
                new("Simulator plugin",
                    Site + "/plugin/"),
                new("FAQ", Site + "/faq/"),
            ]),
    ];
    /// <summary>
    /// The main tab pages. None passes IsTab, so each keeps the default true and its heading gains
    /// " tab". None passes Links, so Links is null on all six, and code reading Links must allow
    /// for null rather than expect an empty array. Their order here is their order in All and in
    /// the copied text. Section is a record whose members include arrays, so record equality
    /// compares those array references: two Sections with identical step text but separate arrays
    /// are not equal.
    /// </summary>
    public static readonly Section[] Sections =
    [
        new("Panels", [
            "Switch the library at the top left to Panels to see every panel in your Panels folder, each with a small picture. Search by name, or filter by sim and aircraft.",
            "Click a panel to see its details under Description, including Used on: the sims and aircraft it is set up for. Double-click it, or press Open, to open it. Studio asks first if the open panel has unsaved changes.",
            "Panels saved somewhere else? Press Find panels on this computer. Studio searches the same places as the instrument search and lets you add copies or move them into the Panels folder.",
            "Or choose File > New panel. Switch the library back to Instruments to add instruments.",
            "Drag instruments from the library onto the panel.",
            "Click an instrument to select it, then set its size and position on the right. Use the lock button to keep the shape.",
            "Right-click an instrument for Size, Duplicate, Bring to front, Edit in Instrument tab and Remove from panel.",
            "Set the instrument's user properties in the highlighted User properties box.",
            "NICE knob: touch or click a dial to choose it, then turn the knob. With one NICE knob for the whole cockpit, leave the channel on Any channel. With a NICE knob at each screen, press Devices... (or right-click the panel and choose Devices) and give each knob the channel of its screen.",
            "Save with File > Save (Ctrl+S). Panels are saved in the Panels folder, named after the panel (default: CydeMex\\Panels in your user folder). Change it in Settings > Folders; Studio offers to move your existing panels. File > Save as makes a copy with its own panel ID; the Description shows which panel it was copied from."
        ]),
        new("Instrument", [
            "Open an instrument from the library, or right-click one on a panel and choose Edit in Instrument tab.",
            "Press Run to start it; it uses Mock Flight values or the simulator.",
            "Edit the instrument's files (Open in VS Code from the library menu), then Run again to see the change.",
            "Watch the log under the instrument for errors.",
        ]),
        new("Mock Flight", [
            "Set altitude, speed, heading and the other values to test instruments without a simulator.",
            "Mock Flight on needs Settings > Advanced > Mock Flight. Hover the greyed-out toggle to see what to turn on.",
            "Tick Mock Flight on (top right of the menu bar; an airplane icon in a narrow window) so these values win even while a simulator is connected.",
            "With Mock Flight on, click the map to set location, and load a flight plan or typed route on this tab so instruments and running panels get position and the route (veltevik/route).",
            "Untick it to go back to live simulator data.",
        ]),
        new("Hardware", [
            "Plug your controller in by USB. A NICE knob needs no setup here: touch or click a dial, then turn the knob.",
            "Pick the controller and its port, then check that Studio finds it.",
            "Install the firmware included with Studio if the controller is new.",
            "Assign the controller's knobs, switches and lights to panel functions.",
            "Bluetooth controllers: use Bluetooth... on the Hardware tab. Don't pair the controller in Windows settings, and plug a USB Bluetooth adapter into a USB 3 port, not a front-panel port, an older USB 2 port or a hub.",
        ]),
        new("Flight Plan Bridge", [
            "Flight Plan Bridge is an iPhone and iPad app that sends your ForeFlight flight plans to Microsoft Flight Simulator 2024. In ForeFlight use Send To > Share FPL File > Flight Plan Bridge; the plan arrives in Studio over your home or work network and is sent to the EFB. It is coming soon to the App Store.",
            "Tick Receive plans from Flight Plan Bridge. On a home or work network, the Studio installer already allows Flight Plan Bridge through Windows Firewall. If those rules were removed, use Allow Flight Plan Bridge through Windows Firewall… so the app can reach Studio.",
            "In ForeFlight choose Send To > Share FPL File > Flight Plan Bridge. The plan arrives in Studio and is sent to the EFB.",
            "Leave Send to the EFB ticked so each plan is loaded when MSFS 2024 is connected.",
        ]),
        new("Publish", [
            "Pick the instrument or panel you want to share.",
            "Check the name, version and details.",
            "Build the package and note where it was saved.",
        ]),
    ];
}
