/*
 * Queue that accepts D39 callbacks through act; C42 registers its logging callback here, and C45
 * passes a C173 as one.
 */
namespace lanlaNix.ByteCodes
{
    interface I40
    {
        void act(D39 t);
    }
}
