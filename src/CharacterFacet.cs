/*
 * Base for facets attached to a character; it exposes the owning actor as a Character and offers
 * empty damage, day, year and birthday hooks for subclasses.
 */
using UnityEngine;

public class CharacterFacet : Facet
{
   public Character character { get { return actor as Character; } }

   public CharacterFacet(Character character, FacetType type = null)
      : base(character, type) { }
   public CharacterFacet(OctSaveInitializer initializer)
      : base(initializer) { }

   public virtual void TookDamage(Actor causer, float damage, ProjectileActor projectile)
   {
   }

   public virtual void NewDay()
   {
   }

   public virtual void NewYear()
   {
   }

   public virtual void Birthday()
   {
   }
}
