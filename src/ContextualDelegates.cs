/*
 * Imports Oct.Selection so two void visitor delegates can take ContextualFunction and
 * ContextualInteraction.
 */
using Oct.Selection;
public delegate void ContextualFunctionVisitor(ContextualFunction function);

public delegate void ContextualInteractionVisitor(ContextualInteraction interaction);
