/*
 * A world icon that registers with its Command while it is enabled and unregisters when it is
 * disabled.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An order of 1000 runs this after scripts with the default order.
/// </summary>
[DefaultExecutionOrder(1000)]
public class UIWorldCommandIconBehavior : UIWorldIconBehavior {
    public Command command { get; private set; }

    public UIWorldCommandIconBehavior SetCommand(Command command) {
        this.command = command;
        // If the icon is already active, it registers at once, because OnEnable has already run
        // without a command.
        if (active) {
            command.AddWorldIcon(this);
        }
        return this;
    }

    protected override void OnEnable() {
        if (command != null) {
            command.AddWorldIcon(this);
        }
        base.OnEnable();
    }

    protected override void OnDisable() {
        command.RemoveWorldIcon(this);
        base.OnDisable();
    }
}
