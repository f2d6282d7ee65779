namespace AllaRio.CopperGolem {
    // In the order of WithdrawerUi's tab labels and ItemCategories' icons: a tab's index is cast to it.
    internal enum WithdrawCategory { All, Arrows, Weapons, Bows, Shields, Armor, Tools, Food, Materials, Capes, Jewelry, Utility, Wood, Minerals, Metals, Hides, Monster, Engineering, Gems, FoodIngredients, MeadIngredients, Trophies, Misc }
}
